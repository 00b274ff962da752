/*
 * Keyless read-only row exposing only a pipe rate schedule id, which may be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwPipeRateScheduleOverviewInfo
{
    [Column("pipe_rate_schedule_id")]
    public int? PipeRateScheduleId { get; set; }
}
