/*
 * Keyless read-only row pairing a payment instruction id with its relationships, read as one
 * case-insensitive citext string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwPaymentInstructionOverviewInfo
{
    [Column("payment_instruction_id")]
    public int? PaymentInstructionId { get; set; }

    [Column("relationships", TypeName = "citext")]
    public string? Relationships { get; set; }
}
