/*
 * Maps rate_schedule rows to a name with an optional pipeline and an optional contract type. The
 * int ContractType is the foreign key, so its navigation is named ContractTypeNavigation to avoid
 * clashing with it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("rate_schedule")]
public class RateSchedule
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }

    [Column("pipeline_id")]
    public int? PipelineId { get; set; }

    [Column("contract_type")]
    public int? ContractType { get; set; }

    [ForeignKey("PipelineId")]
    public virtual Pipeline? Pipeline { get; set; }

    [ForeignKey("ContractType")]
    public virtual ContractType? ContractTypeNavigation { get; set; }
}
