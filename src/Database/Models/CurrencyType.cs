/*
 * Maps a currency by its case-insensitive symbol and lists the unit price combinations that use
 * it, paired through the CurrencyType navigation on UnitPriceCombination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("currency_type")]
public class CurrencyType
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("symbol", TypeName = "citext")]
    public string? Symbol { get; set; }

    [InverseProperty("CurrencyType")]
    public virtual ICollection<UnitPriceCombination> UnitPriceCombinations { get; set; } = new List<UnitPriceCombination>();
}
