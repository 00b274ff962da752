/*
 * Keyless, read-only EF Core mapping of a monthly index price view; unlike the daily and forward
 * views, its rows carry no contract month, only a price date.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Fast.Database.Models;

[Keyless]
public partial class VwRptMonthlyIndexPrice
{
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string IndexName { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string IndexSynonym { get; set; }

    public double? Price { get; set; }

    public DateOnly? PriceDate { get; set; }

    public int? IndexId { get; set; }
}
