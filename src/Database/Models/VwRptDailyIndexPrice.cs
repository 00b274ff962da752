/*
 * Keyless, read-only EF Core mapping of a daily index price view: each row carries an index's
 * name, synonym and id, with a contract month, a price date and a double price.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Fast.Database.Models;

[Keyless]
public partial class VwRptDailyIndexPrice
{
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string IndexName { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string IndexSynonym { get; set; }

    public DateOnly? ContractMonth { get; set; }

    public double? Price { get; set; }

    public DateOnly? PriceDate { get; set; }

    public int? IndexId { get; set; }
}
