/*
 * Maps each row of a counterparty reporting view onto a keyless EF Core entity, so rows are only
 * read through queries: EF Core never tracks them, and SaveChanges does not write changes back.
 * Every string property is declared as citext, so PostgreSQL compares those values
 * case-insensitively when a query filters or sorts on them.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Fast.Database.Models;

[Keyless]
public partial class VwRptCounterparty
{
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Name { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string ShortName { get; set; }

    /// <summary>
    /// Nullable, so a row without an inactive date comes back as null; DateOnly keeps only the
    /// calendar day, with no time part.
    /// </summary>
    public DateOnly? InactiveDate { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Parents { get; set; }

    /// <summary>
    /// The view's column name contains a space, so the explicit name is required; without it the
    /// mapping falls back to the property name, and queries on this entity fail.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("Business Type", TypeName = "citext")]
    public string BusinessType { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("Business SubType", TypeName = "citext")]
    public string BusinessSubType { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Relationships { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Products { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("DUNS", TypeName = "citext")]
    public string Duns { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Industry { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("HQ Location", TypeName = "citext")]
    public string HqLocation { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Jurisdiction { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Country { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string AddressLine1 { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string AddressLine2 { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string City { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string State { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Zip { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Phone { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string FederalTaxId { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string InternalCustomerNum { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string InternalVendorNum { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string Notes { get; set; }

    /// <summary>
    /// The numeric id is nullable like every other column here, so code joining on it must handle
    /// rows where it is null.
    /// </summary>
    public int? CounterpartyId { get; set; }

    /// <summary>
    /// Ids are held as one citext string rather than a numeric collection; this class does no
    /// splitting or conversion of that text.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string RelationshipIds { get; set; }
}
