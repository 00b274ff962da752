/*
 * Keyless read-only row of confirmation delivery details for a deal ticket. It covers email and
 * fax sends, who sent them and when, and a distribution time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwDealConfirmationInfo
{
    [Column("ticket_num", TypeName = "citext")]
    public string? TicketNum { get; set; }

    /// <summary>
    /// send_email and send_fax come back as strings rather than booleans, so callers compare text
    /// values. Unlike the other text columns here, these two lack the citext type.
    /// </summary>
    [Column("send_email")]
    public string? SendEmail { get; set; }

    [Column("email_address", TypeName = "citext")]
    public string? EmailAddress { get; set; }

    [Column("email_date")]
    public DateTime? EmailDate { get; set; }

    [Column("emailed_by", TypeName = "citext")]
    public string? EmailedBy { get; set; }

    [Column("send_fax")]
    public string? SendFax { get; set; }

    [Column("fax_number", TypeName = "citext")]
    public string? FaxNumber { get; set; }

    [Column("fax_date")]
    public DateTime? FaxDate { get; set; }

    [Column("faxed_by", TypeName = "citext")]
    public string? FaxedBy { get; set; }

    [Column("attention", TypeName = "citext")]
    public string? Attention { get; set; }

    [Column("distributed")]
    public DateTime? Distributed { get; set; }

    /// <summary>
    /// combine_email is the only boolean in this row and may be null, so a check like == true
    /// treats null as false.
    /// </summary>
    [Column("combine_email")]
    public bool? CombineEmail { get; set; }
}
