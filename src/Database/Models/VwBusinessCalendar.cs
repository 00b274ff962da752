/*
 * Keyless, read-only mapping of calendar rows; each date column is a DateOnly, which carries no
 * time of day or time zone.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwBusinessCalendar
{
    [Column("date")]
    public DateOnly? Date { get; set; }

    [Column("first_of_month")]
    public DateOnly? FirstOfMonth { get; set; }

    [Column("last_of_month")]
    public DateOnly? LastOfMonth { get; set; }
}
