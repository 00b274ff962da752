/*
 * Maps meter_ptr rows, each an optional ptr value for a meter with both a data date and an
 * effective date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("meter_ptr")]
public class MeterPtr
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("meter_id")]
    public int MeterId { get; set; }

    [Column("data_date")]
    public DateOnly DataDate { get; set; }

    [Column("effective_date")]
    public DateOnly EffectiveDate { get; set; }

    /// <summary>
    /// Nullable, so a row can exist with no value.
    /// </summary>
    [Column("ptr")]
    public double? Ptr { get; set; }
}
