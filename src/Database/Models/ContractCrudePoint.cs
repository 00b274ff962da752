/*
 * Links one set of crude contract terms to one point; ContractCrude is the required end of the
 * ContractCrudePoints collection, while PointId is a plain id with no navigation here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("contract_crude_point")]
public class ContractCrudePoint
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("contract_crude_id")]
    public int ContractCrudeId { get; set; }

    [Column("point_id")]
    public int PointId { get; set; }

    [InverseProperty("ContractCrudePoints")]
    [ForeignKey("ContractCrudeId")]
    public virtual ContractCrude ContractCrude { get; set; } = null!;
}
