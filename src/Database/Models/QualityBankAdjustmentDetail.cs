/*
 * Maps quality_bank_adjustment_detail rows, each holding four nullable decimal amounts for one
 * meter under a parent adjustment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("quality_bank_adjustment_detail")]
public class QualityBankAdjustmentDetail
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("quality_bank_adjustment_id")]
    public int QualityBankAdjustmentId { get; set; }

    [Column("meter_id")]
    public int MeterId { get; set; }

    /// <summary>
    /// Qb1 to Qb4 are decimal rather than double, so values keep exact decimal digits; null leaves
    /// an amount unset rather than zero.
    /// </summary>
    [Column("qb1")]
    public decimal? Qb1 { get; set; }

    [Column("qb2")]
    public decimal? Qb2 { get; set; }

    [Column("qb3")]
    public decimal? Qb3 { get; set; }

    [Column("qb4")]
    public decimal? Qb4 { get; set; }

    /// <summary>
    /// Required parent; QualityBankAdjustmentId must name an existing adjustment.
    /// </summary>
    [InverseProperty("QualityBankAdjustmentDetails")]
    [ForeignKey("QualityBankAdjustmentId")]
    public virtual QualityBankAdjustment QualityBankAdjustment { get; set; } = null!;
}
