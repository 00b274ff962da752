/*
 * Maps rows of a meter reporting view onto a keyless EF Core entity that is only read through
 * queries. Apart from the inactive date, every column is a citext string, so PostgreSQL compares
 * them case-insensitively. Several columns hold plural data, such as meter numbers, plants or
 * producers, in a single string.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Fast.Database.Models;

[Keyless]
public partial class VwRptMeterDatum
{
    /// <summary>
    /// Spaces in the view's column names make the explicit names necessary; a wrong name here makes
    /// every query on the entity fail.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Meter Name", TypeName = "citext")]
    public string MeterName { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Meter Numbers", TypeName = "citext")]
    public string MeterNumbers { get; set; }

    /// <summary>
    /// This is the only non-string column, and it is null when no date is present.
    /// </summary>
    public DateOnly? InactiveDate { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Plants { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Producers { get; set; }

    /// <summary>
    /// These ids are kept as text rather than integers, as are PointIds and ProductIds, so matching
    /// a numeric id against them needs string handling.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string SourceZoneIds { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Source Zones", TypeName = "citext")]
    public string SourceZones { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string SourcePipes { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string PointIds { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Points { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string HubCodes { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Meter Types", TypeName = "citext")]
    public string MeterTypes { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Lease { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string State { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Location { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string ProductIds { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Products { get; set; }
}
