/*
 * Keyless read-only rows describing collateral held against a credit limit counterparty. Although
 * an id column is present, [Keyless] means EF Core does not use it as a key, so rows are not
 * resolved to shared instances and no change tracking applies.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Keyless]
public class VwCreditLimitCollateralOverview
{
    [Column("id")]
    public int? Id { get; set; }

    [Column("credit_limit_counterparty_id")]
    public int? CreditLimitCounterpartyId { get; set; }

    /// <summary>
    /// The amount uses decimal, so it keeps exact base-ten digits instead of binary floating-point
    /// rounding.
    /// </summary>
    [Column("collateral_amount")]
    public decimal? CollateralAmount { get; set; }

    [Column("collateral_type_id")]
    public int? CollateralTypeId { get; set; }

    [Column("effective_date")]
    public DateOnly? EffectiveDate { get; set; }

    [Column("expiration_date")]
    public DateOnly? ExpirationDate { get; set; }

    [Column("expiration_notice", TypeName = "citext")]
    public string? ExpirationNotice { get; set; }

    [Column("beneficiaries", TypeName = "citext")]
    public string? Beneficiaries { get; set; }

    [Column("providers", TypeName = "citext")]
    public string? Providers { get; set; }
}
