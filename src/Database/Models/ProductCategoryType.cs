using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// Product category; the ids are the values of the ProductCategory enum (3 is the hybrid category). The class is not named ProductCategory, the enum's name.
/// </summary>
[Table("product_category")]
public class ProductCategoryType
{
    [Key]
    [Column("id")]
    public short Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string Name { get; set; } = null!;

    [Column("prefix", TypeName = "citext")]
    public string? Prefix { get; set; }

    [InverseProperty("Category")]
    public virtual ICollection<Product> Products { get; set; } = new List<Product>();
}
