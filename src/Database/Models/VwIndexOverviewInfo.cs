/*
 * Keyless read-only row pairing an index id with its aliases as one citext string, so alias
 * matches in queries ignore case.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwIndexOverviewInfo
{
    [Column("index_id")]
    public int? IndexId { get; set; }

    [Column("aliases", TypeName = "citext")]
    public string? Aliases { get; set; }
}
