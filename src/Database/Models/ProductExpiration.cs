/*
 * Maps product_expiration rows: the expiration date of a product's contract month under a given
 * benchmark.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("product_expiration")]
[Index("ProductId", "ContractMonth", "BenchmarkId", Name = "uk_product_expiration", IsUnique = true)]
public class ProductExpiration
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("product_id")]
    public int ProductId { get; set; }

    [Column("contract_month")]
    public DateOnly ContractMonth { get; set; }

    [Column("benchmark_id")]
    public int BenchmarkId { get; set; }

    [Column("expiration_date")]
    public DateOnly? ExpirationDate { get; set; }
}
