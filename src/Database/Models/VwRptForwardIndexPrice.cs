/*
 * Keyless, read-only EF Core mapping of a forward index price view; its rows have the same fields
 * as the daily index price view, plus a nullable expiration date.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Fast.Database.Models;

[Keyless]
public partial class VwRptForwardIndexPrice
{
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string IndexName { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string IndexSynonym { get; set; }

    public DateOnly? ContractMonth { get; set; }

    public double? Price { get; set; }

    public DateOnly? PriceDate { get; set; }

    public DateOnly? ExpirationDate { get; set; }

    public int? IndexId { get; set; }
}
