/*
 * Maps pipeline_rate_discounted_from_to rows, each naming a zone or a meter on the from side
 * (IsFrom true) or the to side of the discounted rate whose id is DiscountedRateId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("pipeline_rate_discounted_from_to")]
public class PipelineRateDiscountedFromTo
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("discounted_rate_id")]
    public int DiscountedRateId { get; set; }

    [Column("is_from")]
    public bool IsFrom { get; set; }

    /// <summary>
    /// ZoneId and MeterId are both nullable.
    /// </summary>
    [Column("zone_id")]
    public int? ZoneId { get; set; }

    [Column("meter_id")]
    public int? MeterId { get; set; }
}
