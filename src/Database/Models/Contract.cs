/*
 * Maps a contract by its required own number and an optional number the other party uses; both are
 * citext, so a lookup by either one ignores case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("contract")]
public class Contract
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("contract_num", TypeName = "citext")]
    public string ContractNum { get; set; } = null!;

    [Column("their_contract_num", TypeName = "citext")]
    public string? TheirContractNum { get; set; }
}
