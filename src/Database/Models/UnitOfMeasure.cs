/*
 * Maps the unit_of_measure table to an integer key and a case-insensitive citext symbol.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("unit_of_measure")]
public class UnitOfMeasure
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("symbol", TypeName = "citext")]
    public string? Symbol { get; set; }

    /// <summary>
    /// InverseProperty pairs this list with UnitPriceCombination.UnitOfMeasure, so EF Core builds
    /// one relationship, not two.
    /// </summary>
    [InverseProperty("UnitOfMeasure")]
    public virtual ICollection<UnitPriceCombination> UnitPriceCombinations { get; set; } = new List<UnitPriceCombination>();
}
