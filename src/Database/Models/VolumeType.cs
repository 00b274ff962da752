/*
 * Maps the volume_type table; both text columns use PostgreSQL citext, so SQL comparisons and
 * lookups on them ignore letter case.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("volume_type")]
public class VolumeType
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string? Name { get; set; }

    [Column("reserved_field", TypeName = "citext")]
    public string? ReservedField { get; set; }

    /// <summary>
    /// Collects the deals whose VolumeType navigation points at this row.
    /// </summary>
    [InverseProperty("VolumeType")]
    public virtual ICollection<Deal> Deals { get; set; } = new List<Deal>();
}
