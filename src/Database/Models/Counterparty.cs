/*
 * Maps a counterparty with its required name and gathers its relationship types, products and
 * parent links; each collection is paired with the navigation named in its InverseProperty on the
 * linking class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("counterparty")]
public class Counterparty
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("name", TypeName = "citext")]
    public string Name { get; set; } = null!;

    [Column("short_name", TypeName = "citext")]
    public string? ShortName { get; set; }

    /// <summary>
    /// A null InactiveDate leaves the counterparty with no end date; there is no separate active
    /// flag.
    /// </summary>
    [Column("inactive_date")]
    public DateOnly? InactiveDate { get; set; }

    [InverseProperty("Counterparty")]
    public virtual ICollection<CounterpartyRelationship> CounterpartyRelationships { get; set; } = new List<CounterpartyRelationship>();

    [InverseProperty("Counterparty")]
    public virtual ICollection<CounterpartyProduct> CounterpartyProducts { get; set; } = new List<CounterpartyProduct>();

    /// <summary>
    /// The links where this counterparty is the parent; their CounterpartyId values are its children.
    /// </summary>
    [InverseProperty("Parent")]
    public virtual ICollection<CounterpartyParent> CounterpartyParentParents { get; set; } = new List<CounterpartyParent>();

    /// <summary>
    /// The links where this counterparty is the child, leading through ParentId to its parents;
    /// with CounterpartyParentParents it lets one counterparty have several parents and several
    /// children.
    /// </summary>
    [InverseProperty("Counterparty")]
    public virtual ICollection<CounterpartyParent> CounterpartyParentCounterparties { get; set; } = new List<CounterpartyParent>();
}
