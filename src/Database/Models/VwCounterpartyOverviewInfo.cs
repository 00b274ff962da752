/*
 * Keyless read-only summary for one counterparty id. Parents, relationships, products and duns
 * each come back as a single citext string, so filtering on them in a query ignores case, and any
 * splitting into separate items happens in the caller.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwCounterpartyOverviewInfo
{
    [Column("counterparty_id")]
    public int? CounterpartyId { get; set; }

    [Column("parents", TypeName = "citext")]
    public string? Parents { get; set; }

    [Column("relationships", TypeName = "citext")]
    public string? Relationships { get; set; }

    [Column("products", TypeName = "citext")]
    public string? Products { get; set; }

    [Column("duns", TypeName = "citext")]
    public string? Duns { get; set; }
}
