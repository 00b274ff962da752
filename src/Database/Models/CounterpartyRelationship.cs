/*
 * Tags a counterparty with one business relationship type per row, so a counterparty can hold
 * several; BusinessRelationshipId is a plain id whose values are described on
 * BusinessRelationship.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("counterparty_relationship")]
public class CounterpartyRelationship
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("counterparty_id")]
    public int CounterpartyId { get; set; }

    [Column("business_relationship_id")]
    public int BusinessRelationshipId { get; set; }

    [InverseProperty("CounterpartyRelationships")]
    [ForeignKey("CounterpartyId")]
    public virtual Counterparty Counterparty { get; set; } = null!;
}
