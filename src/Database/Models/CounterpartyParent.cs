/*
 * Stores one parent-child link between two counterparties; because both foreign keys point into
 * the same table, InverseProperty pairs Counterparty with CounterpartyParentCounterparties and
 * Parent with CounterpartyParentParents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("counterparty_parent")]
public class CounterpartyParent
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("counterparty_id")]
    public int CounterpartyId { get; set; }

    [Column("parent_id")]
    public int ParentId { get; set; }

    [InverseProperty("CounterpartyParentCounterparties")]
    [ForeignKey("CounterpartyId")]
    public virtual Counterparty Counterparty { get; set; } = null!;

    [InverseProperty("CounterpartyParentParents")]
    [ForeignKey("ParentId")]
    public virtual Counterparty Parent { get; set; } = null!;
}
