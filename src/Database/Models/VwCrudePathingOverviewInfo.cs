/*
 * Keyless read-only row of contract owners and contract numbers per crude path. These strings are
 * plain text rather than citext, so the column type does not make comparisons on them
 * case-insensitive.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwCrudePathingOverviewInfo
{
    [Column("path_id")]
    public int? PathId { get; set; }

    [Column("contract_owners")]
    public string? ContractOwners { get; set; }

    [Column("contract_nums")]
    public string? ContractNums { get; set; }
}
