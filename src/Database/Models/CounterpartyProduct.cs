/*
 * Joins a counterparty to a product; Counterparty pairs with the CounterpartyProducts collection,
 * while the Product navigation carries no InverseProperty attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("counterparty_product")]
public class CounterpartyProduct
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("counterparty_id")]
    public int CounterpartyId { get; set; }

    [Column("product_id")]
    public int ProductId { get; set; }

    [InverseProperty("CounterpartyProducts")]
    [ForeignKey("CounterpartyId")]
    public virtual Counterparty Counterparty { get; set; } = null!;

    [ForeignKey("ProductId")]
    public virtual Product Product { get; set; } = null!;
}
