/*
 * Maps the user_screen_sort table, which links an application user to a screen and stores an
 * order_id value.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// The unique index allows at most one row per user and screen pair, so the database rejects a
/// second row for the same pair when it is saved.
/// </summary>
[Table("user_screen_sort")]
[Index("UserId", "ScreenId", Name = "uk_user_screen_sort", IsUnique = true)]
public class UserScreenSort
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("user_id")]
    public int UserId { get; set; }

    [Column("screen_id")]
    public int ScreenId { get; set; }

    [Column("order_id")]
    public int OrderId { get; set; }

    [InverseProperty("UserScreenSorts")]
    [ForeignKey("ScreenId")]
    public virtual Screen Screen { get; set; } = null!;

    [InverseProperty("UserScreenSorts")]
    [ForeignKey("UserId")]
    public virtual AppUser User { get; set; } = null!;
}
