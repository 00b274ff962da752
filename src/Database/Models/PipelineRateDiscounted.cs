/*
 * Maps pipeline_rate_discounted rows: a discounted rate for one rate schedule and tariff type over
 * an effective-to-end date range. Four flags tell whether every from zone, from meter, to zone or
 * to meter applies; pipeline_rate_discounted_from_to rows carry a discounted_rate_id with
 * individual zones or meters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("pipeline_rate_discounted")]
public class PipelineRateDiscounted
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
    /// Required, unlike the nullable end date of PipelineContract, so every discount has a closed
    /// range.
    /// </summary>
    [Column("end_date")]
    public DateOnly EndDate { get; set; }

    [Column("rate")]
    public double? Rate { get; set; }

    [Column("are_all_from_zones_selected")]
    public bool AreAllFromZonesSelected { get; set; }

    [Column("are_all_from_meters_selected")]
    public bool AreAllFromMetersSelected { get; set; }

    [Column("are_all_to_zones_selected")]
    public bool AreAllToZonesSelected { get; set; }

    [Column("are_all_to_meters_selected")]
    public bool AreAllToMetersSelected { get; set; }

    /// <summary>
    /// Both navigations are required, matching the non-nullable RateScheduleId and TariffTypeId.
    /// </summary>
    [ForeignKey("RateScheduleId")]
    public virtual RateSchedule RateSchedule { get; set; } = null!;

    [ForeignKey("TariffTypeId")]
    public virtual PipelineTariffType TariffType { get; set; } = null!;
}
