/*
 * Maps pipeline_contract rows: a named contract for a product under an optional rate schedule,
 * with optional start and end dates, a capacity-release flag and a demand charge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("pipeline_contract")]
public class PipelineContract
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }

    [Column("product_id")]
    public int ProductId { get; set; }

    [Column("rate_schedule_id")]
    public int? RateScheduleId { get; set; }

    [Column("start_date")]
    public DateOnly? StartDate { get; set; }

    /// <summary>
    /// Both dates are nullable, so a contract can be open on either side.
    /// </summary>
    [Column("end_date")]
    public DateOnly? EndDate { get; set; }

    [Column("is_capacity_release")]
    public bool? IsCapacityRelease { get; set; }

    /// <summary>
    /// Its time basis comes from RateUnitTimeOption, so the charge alone does not tell what period
    /// it covers.
    /// </summary>
    [Column("demand_charge")]
    public double? DemandCharge { get; set; }

    /// <summary>
    /// 1 means the demand charge is a daily rate.
    /// </summary>
    [Column("rate_unit_time_option")]
    public int? RateUnitTimeOption { get; set; }
}
