/*
 * Keyless read-only row giving a business type's id and name with its sub types; all three columns
 * are nullable, and the text ones are case-insensitive citext.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwBusinessTypeOverviewInfo
{
    [Column("business_type_id")]
    public int? BusinessTypeId { get; set; }

    [Column("business_type_name", TypeName = "citext")]
    public string? BusinessTypeName { get; set; }

    [Column("business_sub_types", TypeName = "citext")]
    public string? BusinessSubTypes { get; set; }
}
