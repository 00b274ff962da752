/*
 * Maps one row of the unit_price_combination table, which pairs a currency type with a unit of
 * measure, and exposes every entity that refers back to that pair. EF Core fills the navigation
 * properties only when they are loaded, for example through Include. Until then the collections
 * stay empty and the two reference navigations stay null despite the null! initializer.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("unit_price_combination")]
public class UnitPriceCombination
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("currency_type_id")]
    public int CurrencyTypeId { get; set; }

    [Column("unit_of_measure_id")]
    public int UnitOfMeasureId { get; set; }

    [InverseProperty("UnitPriceCombinations")]
    [ForeignKey("CurrencyTypeId")]
    public virtual CurrencyType CurrencyType { get; set; } = null!;

    /// <summary>
    /// Deal refers to this table through four separate foreign keys, so each collection names its
    /// matching navigation on Deal. Without InverseProperty, EF Core could not tell the four
    /// relationships apart.
    /// </summary>
    [InverseProperty("UnitBasisPrice")]
    public virtual ICollection<Deal> DealUnitBasisPrices { get; set; } = new List<Deal>();

    [InverseProperty("UnitFixedPrice")]
    public virtual ICollection<Deal> DealUnitFixedPrices { get; set; } = new List<Deal>();

    [InverseProperty("UnitPremDiscPrice")]
    public virtual ICollection<Deal> DealUnitPremDiscPrices { get; set; } = new List<Deal>();

    [InverseProperty("UnitTaxCredit")]
    public virtual ICollection<Deal> DealUnitTaxCredits { get; set; } = new List<Deal>();

    /// <summary>
    /// MarketIndex and Product each point back here through a navigation named UnitPrice.
    /// </summary>
    [InverseProperty("UnitPrice")]
    public virtual ICollection<MarketIndex> MarketIndices { get; set; } = new List<MarketIndex>();

    [InverseProperty("UnitPrice")]
    public virtual ICollection<Product> Products { get; set; } = new List<Product>();

    [InverseProperty("UnitPriceCombinations")]
    [ForeignKey("UnitOfMeasureId")]
    public virtual UnitOfMeasure UnitOfMeasure { get; set; } = null!;
}
