/*
 * Maps rows of a credit-limit reporting view onto a keyless EF Core entity, which is read through
 * queries and never saved. Alongside the approval, review and exception fields, it carries two
 * counterparty name and limit slots for each of three product groups, plus collateral details.
 * Every value type is nullable, so an empty slot comes back as null.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace Fast.Database.Models;

[Keyless]
public partial class VwRptCreditLimit
{
    public DateOnly? ApprovedDate { get; set; }

    public DateOnly? ExpirationDate { get; set; }

    public DateOnly? ReviewedDate { get; set; }

    public string ParentCounterparty { get; set; }

    /// <summary>
    /// Money amounts use decimal, which holds base-ten values such as 0.1 exactly, unlike the
    /// double prices in the index price views.
    /// </summary>
    public decimal? TotalCreditLimit { get; set; }

    public decimal? ApprovedCreditLimit { get; set; }

    public bool? OverLimitException { get; set; }

    public decimal? ExceptionAmount { get; set; }

    public DateOnly? ExceptionExpiration { get; set; }

    /// <summary>
    /// These names are plain strings without citext, unlike the collateral text fields below.
    /// </summary>
    public string NatGasCounterparty1 { get; set; }

    public string NatGasCounterparty2 { get; set; }

    public decimal? NatGasCreditLimit1 { get; set; }

    public decimal? NatGasCreditLimit2 { get; set; }

    public string NglsCounterparty1 { get; set; }

    public string NglsCounterparty2 { get; set; }

    public decimal? NglsCreditLimit1 { get; set; }

    public decimal? NglsCreditLimit2 { get; set; }

    public string CrudeCounterparty1 { get; set; }

    public string CrudeCounterparty2 { get; set; }

    public decimal? CrudeCreditLimit1 { get; set; }

    public decimal? CrudeCreditLimit2 { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string CollateralProduct { get; set; }

    public decimal? CollateralAmount { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string CollateralType { get; set; }

    public DateOnly? CollateralEffectiveDate { get; set; }

    public DateOnly? CollateralExpirationDate { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string CollateralExpirationNotice { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string CollateralProviders { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "citext")]
    public string CollateralBeneficiaries { get; set; }

    /// <summary>
    /// Seven nullable ids follow, named after the parent slot and the six product counterparty
    /// slots above; nothing in this class ties each id to its name column.
    /// </summary>
    public int? ParentCounterpartyId { get; set; }

    public int? NaturalGasCounterpartyId { get; set; }

    public int? NaturalGasCounterpartyId2 { get; set; }

    public int? NglsCounterpartyId { get; set; }

    public int? NglsCounterpartyId2 { get; set; }

    public int? CrudeOilCounterpartyId { get; set; }

    public int? CrudeOilCounterpartyId2 { get; set; }

    public int? ProductCategoryId { get; set; }
}
