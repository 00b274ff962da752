/*
 * Maps meter_product_source_point rows, each linking one meter product to one point id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("meter_product_source_point")]
public class MeterProductSourcePoint
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("meter_product_id")]
    public int MeterProductId { get; set; }

    [Column("point_id")]
    public int PointId { get; set; }

    /// <summary>
    /// Inverse side of MeterProduct.MeterProductSourcePoints, joined through MeterProductId.
    /// </summary>
    [InverseProperty("MeterProductSourcePoints")]
    [ForeignKey("MeterProductId")]
    public virtual MeterProduct MeterProduct { get; set; } = null!;
}
