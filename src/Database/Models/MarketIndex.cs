/*
 * Maps market_index rows to a price index with its name, type, hybrid formula text, price
 * determination note and product, and an optional link to a unit-price combination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("market_index")]
public class MarketIndex
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }

    /// <summary>
    /// 1 is a monthly index, 2 a hybrid whose price comes from HybridIndexDefinition.
    /// </summary>
    [Column("index_type_id")]
    public int? IndexTypeId { get; set; }

    [Column("hybrid_index_definition")]
    public string? HybridIndexDefinition { get; set; }

    [Column("price_determination")]
    public string? PriceDetermination { get; set; }

    [Column("is_future_default")]
    public bool? IsFutureDefault { get; set; }

    [Column("product_id")]
    public int ProductId { get; set; }

    [Column("unit_price_id")]
    public int? UnitPriceId { get; set; }

    /// <summary>
    /// InverseProperty pairs this with UnitPriceCombination.MarketIndices, so EF Core treats both
    /// ends as one relationship on UnitPriceId; a rename on either side must keep the strings in
    /// step.
    /// </summary>
    [InverseProperty("MarketIndices")]
    [ForeignKey("UnitPriceId")]
    public virtual UnitPriceCombination? UnitPrice { get; set; }
}
