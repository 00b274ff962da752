/*
 * Maps a user row of app_user and links it to the user's saved screen sorts through the User
 * navigation on UserScreenSort.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("app_user")]
public class AppUser
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("user_name", TypeName = "citext")]
    public string? UserName { get; set; }

    [Column("email", TypeName = "citext")]
    public string? Email { get; set; }

    [Column("normalized_email")]
    public string? NormalizedEmail { get; set; }

    [Column("display_name")]
    public string? DisplayName { get; set; }

    [Column("theme")]
    public string? Theme { get; set; }

    [Column("lockout_end")]
    public DateTimeOffset? LockoutEnd { get; set; }

    /// <summary>
    /// Starts as an empty list, so sorts can be added to a new user before it is saved; EF fills it
    /// when the sorts are loaded.
    /// </summary>
    [InverseProperty("User")]
    public virtual ICollection<UserScreenSort> UserScreenSorts { get; set; } = new List<UserScreenSort>();
}
