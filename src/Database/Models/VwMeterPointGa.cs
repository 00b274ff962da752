/*
 * Keyless read-only rows linking a meter to a point and a zone for Ga; any of the three ids may be
 * null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwMeterPointGa
{
    [Column("meter_id")]
    public int? MeterId { get; set; }

    [Column("point_id")]
    public int? PointId { get; set; }

    [Column("zone_id")]
    public int? ZoneId { get; set; }
}
