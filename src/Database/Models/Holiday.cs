/*
 * One calendar date with an IsWeekend flag; both the date and the flag are nullable, so a row may
 * lack either.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("holiday")]
public class Holiday
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("holiday_date")]
    public DateOnly? HolidayDate { get; set; }

    [Column("is_weekend")]
    public bool? IsWeekend { get; set; }
}
