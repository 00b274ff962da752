/*
 * Maps product rows to a name, a category, an optional sort index and an optional unit-price
 * combination. Category is required and paired with ProductCategoryType.Products; UnitPrice is
 * optional and paired with UnitPriceCombination.Products.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("product")]
public class Product
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string Name { get; set; } = null!;

    /// <summary>
    /// A short, to match ProductCategoryType.Id; changing one type without the other breaks the
    /// foreign key mapping.
    /// </summary>
    [Column("category_id")]
    public short CategoryId { get; set; }

    [Column("sort_index")]
    public int? SortIndex { get; set; }

    [Column("unit_price_id")]
    public int? UnitPriceId { get; set; }

    [InverseProperty("Products")]
    [ForeignKey("CategoryId")]
    public virtual ProductCategoryType Category { get; set; } = null!;

    [InverseProperty("Products")]
    [ForeignKey("UnitPriceId")]
    public virtual UnitPriceCombination? UnitPrice { get; set; }
}
