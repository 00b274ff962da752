/*
 * Keyless read-only row tying a contact id to its types and counterparties, each read as a single
 * case-insensitive citext string rather than as a collection.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwContactOverviewInfo
{
    [Column("contact_id")]
    public int? ContactId { get; set; }

    [Column("contact_types", TypeName = "citext")]
    public string? ContactTypes { get; set; }

    [Column("contact_counterparties", TypeName = "citext")]
    public string? ContactCounterparties { get; set; }
}
