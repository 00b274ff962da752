/*
 * Maps pipeline_tariff rows: a tariff rate for a rate schedule and tariff type from an effective
 * date, with an optional application rule. Required navigations load RateSchedule and
 * PipelineTariffType; ApplicationRule is optional.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("pipeline_tariff")]
public class PipelineTariff
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("rate_schedule_id")]
    public int RateScheduleId { get; set; }

    [Column("tariff_type_id")]
    public int TariffTypeId { get; set; }

    [Column("effective_date")]
    public DateOnly EffectiveDate { get; set; }

    /// <summary>
    /// Nullable. PipelineTariffDatum rows, keyed by tariff_id, hold rates per season and zone pair.
    /// </summary>
    [Column("tariff_rate")]
    public double? TariffRate { get; set; }

    [Column("application_rule_id")]
    public int? ApplicationRuleId { get; set; }

    [ForeignKey("RateScheduleId")]
    public virtual RateSchedule RateSchedule { get; set; } = null!;

    [ForeignKey("TariffTypeId")]
    public virtual PipelineTariffType TariffType { get; set; } = null!;

    [ForeignKey("ApplicationRuleId")]
    public virtual ApplicationRule? ApplicationRule { get; set; }
}
