/*
 * Keyless read-only invoice rows for Ga. They carry the same columns as the crude invoice row,
 * plus payment date option and type ids, total quantity and subtotal. The two classes share no
 * base type, so code handling both needs separate mappings or mapping by property name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwInvoiceGa
{
    [Column("id")]
    public int? Id { get; set; }

    [Column("invoice_num", TypeName = "citext")]
    public string? InvoiceNum { get; set; }

    [Column("traders", TypeName = "citext")]
    public string? Traders { get; set; }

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

    /// <summary>
    /// Payment date option and type are plain ids with no navigation declared, so resolving them
    /// needs a separate query or join.
    /// </summary>
    [Column("payment_date_option_id")]
    public int? PaymentDateOptionId { get; set; }

    [Column("payment_date_type_id")]
    public int? PaymentDateTypeId { get; set; }

    /// <summary>
    /// Quantity and subtotal use decimal, keeping exact base-ten values; either may be null.
    /// </summary>
    [Column("total_quantity")]
    public decimal? TotalQuantity { get; set; }

    [Column("subtotal")]
    public decimal? Subtotal { get; set; }
}
