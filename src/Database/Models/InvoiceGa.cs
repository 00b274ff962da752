/*
 * Holds a gas invoice in invoice_gas: a required invoice number, a month, a counterparty and an
 * internal entity, plus the original and on-disk file names. Both required navigations point into
 * Counterparty and are told apart only by their ForeignKey attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("invoice_gas")]
public class InvoiceGa
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("invoice_num", TypeName = "citext")]
    public string InvoiceNum { get; set; } = null!;

    [Column("month")]
    public DateOnly Month { get; set; }

    [Column("counterparty_id")]
    public int CounterpartyId { get; set; }

    [Column("internal_entity_id")]
    public int InternalEntityId { get; set; }

    [Column("file_name_original", TypeName = "citext")]
    public string? FileNameOriginal { get; set; }

    [Column("file_name_on_disk", TypeName = "citext")]
    public string? FileNameOnDisk { get; set; }

    [ForeignKey("CounterpartyId")]
    public virtual Counterparty Counterparty { get; set; } = null!;

    [ForeignKey("InternalEntityId")]
    public virtual Counterparty InternalEntity { get; set; } = null!;
}
