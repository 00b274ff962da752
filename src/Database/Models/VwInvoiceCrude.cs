/*
 * Keyless read-only invoice rows for crude. Each row carries the invoice number, traders, month,
 * internal entity and counterparty (by both id and name), approval state, due date, file names,
 * the last email send and a contract id. Ids sit beside their display names, letting callers
 * filter by id and show the name from the same row.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwInvoiceCrude
{
    [Column("id")]
    public int? Id { get; set; }

    [Column("invoice_num", TypeName = "citext")]
    public string? InvoiceNum { get; set; }

    [Column("traders", TypeName = "citext")]
    public string? Traders { get; set; }

    /// <summary>
    /// month is a DateOnly, so it holds a full calendar date rather than a separate year and month.
    /// </summary>
    [Column("month")]
    public DateOnly? Month { get; set; }

    [Column("internal_entity_id")]
    public int? InternalEntityId { get; set; }

    [Column("internal_entity", TypeName = "citext")]
    public string? InternalEntity { get; set; }

    [Column("counterparty_id")]
    public int? CounterpartyId { get; set; }

    [Column("counterparty", TypeName = "citext")]
    public string? Counterparty { get; set; }

    [Column("invoice_type", TypeName = "citext")]
    public string? InvoiceType { get; set; }

    /// <summary>
    /// is_approved is read as text rather than a bool and is not citext, so callers compare string
    /// values.
    /// </summary>
    [Column("is_approved")]
    public string? IsApproved { get; set; }

    [Column("counterparty_email_addresses", TypeName = "citext")]
    public string? CounterpartyEmailAddresses { get; set; }

    [Column("due_date")]
    public DateOnly? DueDate { get; set; }

    /// <summary>
    /// Two file names are kept, the original one and the one on disk, and the two may differ.
    /// </summary>
    [Column("file_name_original", TypeName = "citext")]
    public string? FileNameOriginal { get; set; }

    [Column("file_name_on_disk", TypeName = "citext")]
    public string? FileNameOnDisk { get; set; }

    [Column("emailed_by_name", TypeName = "citext")]
    public string? EmailedByName { get; set; }

    [Column("emailed_time")]
    public DateTime? EmailedTime { get; set; }

    [Column("contract_id")]
    public int? ContractId { get; set; }
}
