/*
 * Keyless read-only row pairing a plant statement id with its combined meters, read as one citext
 * string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwPlantStatementOverviewInfo
{
    [Column("plant_statement_id")]
    public int? PlantStatementId { get; set; }

    [Column("combined_meters", TypeName = "citext")]
    public string? CombinedMeters { get; set; }
}
