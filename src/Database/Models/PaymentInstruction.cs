/*
 * Maps payment_instruction rows holding a counterparty's bank and account details, with an
 * optional effective date, bank state and further-credit account. Navigations load the
 * Counterparty and optional State through their foreign keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("payment_instruction")]
public class PaymentInstruction
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("counterparty_id")]
    public int CounterpartyId { get; set; }

    /// <summary>
    /// The name, bank and account columns are citext, so PostgreSQL compares them without regard to
    /// case.
    /// </summary>
    [Column("account_holder", TypeName = "citext")]
    public string? AccountHolder { get; set; }

    /// <summary>
    /// Nullable, and nothing in this model limits a counterparty to one row or marks which row is
    /// current.
    /// </summary>
    [Column("effective_date")]
    public DateOnly? EffectiveDate { get; set; }

    [Column("bank_name", TypeName = "citext")]
    public string? BankName { get; set; }

    [Column("bank_city", TypeName = "citext")]
    public string? BankCity { get; set; }

    [Column("bank_state_id")]
    public int? BankStateId { get; set; }

    [Column("bank_wire_num", TypeName = "citext")]
    public string? BankWireNum { get; set; }

    [Column("bank_ach_num", TypeName = "citext")]
    public string? BankAchNum { get; set; }

    [Column("account_num", TypeName = "citext")]
    public string? AccountNum { get; set; }

    [Column("swift_code", TypeName = "citext")]
    public string? SwiftCode { get; set; }

    [Column("further_credit_to", TypeName = "citext")]
    public string? FurtherCreditTo { get; set; }

    [Column("further_credit_account_num", TypeName = "citext")]
    public string? FurtherCreditAccountNum { get; set; }

    /// <summary>
    /// Required, because CounterpartyId is a non-nullable int.
    /// </summary>
    [ForeignKey("CounterpartyId")]
    public virtual Counterparty Counterparty { get; set; } = null!;

    /// <summary>
    /// Optional, because BankStateId is nullable.
    /// </summary>
    [ForeignKey("BankStateId")]
    public virtual State? BankState { get; set; }
}
