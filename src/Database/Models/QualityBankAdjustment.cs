/*
 * Maps quality_bank_adjustment rows for a contract, a month and an as-of date, each owning a
 * collection of per-meter detail rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("quality_bank_adjustment")]
public class QualityBankAdjustment
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("contract_id")]
    public int ContractId { get; set; }

    [Column("month")]
    public DateOnly Month { get; set; }

    [Column("as_of_date")]
    public DateOnly AsOfDate { get; set; }

    /// <summary>
    /// Inverse end of QualityBankAdjustmentDetail.QualityBankAdjustment; it starts empty, so a new
    /// instance can take details before saving.
    /// </summary>
    [InverseProperty("QualityBankAdjustment")]
    public virtual ICollection<QualityBankAdjustmentDetail> QualityBankAdjustmentDetails { get; set; } = new List<QualityBankAdjustmentDetail>();
}
