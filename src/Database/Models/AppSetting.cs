/*
 * Maps one named setting to the app_setting table; the unique index sits on a citext column, so
 * two names differing only in letter case cannot both be stored.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("app_setting")]
[Index("Name", Name = "uk_app_setting", IsUnique = true)]
public class AppSetting
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string Name { get; set; } = null!;

    [Column("value")]
    public string? Value { get; set; }
}
