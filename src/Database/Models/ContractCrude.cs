/*
 * Holds crude terms for a contract from an effective date on; the points they cover are
 * ContractCrudePoint rows tied back through ContractCrudeId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("contract_crude")]
public class ContractCrude
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Nothing here keeps ContractId unique, so one contract can have many rows, told apart by
    /// EffectiveDate.
    /// </summary>
    [Column("contract_id")]
    public int ContractId { get; set; }

    [Column("effective_date")]
    public DateOnly EffectiveDate { get; set; }

    [Column("pipe_loss_allowance")]
    public decimal? PipeLossAllowance { get; set; }

    [Column("differential")]
    public decimal? Differential { get; set; }

    [Column("is_diff_before_pipe_loss")]
    public bool? IsDiffBeforePipeLoss { get; set; }

    [InverseProperty("ContractCrude")]
    public virtual ICollection<ContractCrudePoint> ContractCrudePoints { get; set; } = new List<ContractCrudePoint>();
}
