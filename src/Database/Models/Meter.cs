/*
 * Maps meter rows to a name, an optional short name, an optional inactive date and producer ids
 * held as one text string, which no foreign key ties to counterparty rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("meter")]
public class Meter
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string Name { get; set; } = null!;

    [Column("short_name", TypeName = "citext")]
    public string? ShortName { get; set; }

    [Column("inactive_date")]
    public DateOnly? InactiveDate { get; set; }

    /// <summary>
    /// Comma-separated producer (counterparty) ids.
    /// </summary>
    [Column("producer_ids")]
    public string? ProducerIds { get; set; }
}
