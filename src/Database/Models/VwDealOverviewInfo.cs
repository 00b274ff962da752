/*
 * Keyless read-only row pairing a deal id with its deal points, read as one case-insensitive
 * citext string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwDealOverviewInfo
{
    [Column("deal_id")]
    public int? DealId { get; set; }

    [Column("deal_points", TypeName = "citext")]
    public string? DealPoints { get; set; }
}
