/*
 * Keyless read-only row describing a point with its name, pipe name, commodities and active flag.
 * IsActive is a nullable bool, so a check like == true treats null as inactive.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwPointOverviewInfo
{
    [Column("point_id")]
    public int? PointId { get; set; }

    [Column("point_name", TypeName = "citext")]
    public string? PointName { get; set; }

    [Column("pipe_name", TypeName = "citext")]
    public string? PipeName { get; set; }

    [Column("is_active")]
    public bool? IsActive { get; set; }

    [Column("commodities", TypeName = "citext")]
    public string? Commodities { get; set; }
}
