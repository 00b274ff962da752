using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// Deal group; the group named "market" marks a market (delivery) deal in gas pathing.
/// </summary>
[Table("b2fgroup")]
public class B2fgroup
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }
}
