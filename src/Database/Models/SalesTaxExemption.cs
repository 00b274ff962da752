/*
 * Maps sales_tax_exemption rows: a company's exemption in one state, with optional effective and
 * expiration dates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("sales_tax_exemption")]
public class SalesTaxExemption
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("company_id")]
    public int CompanyId { get; set; }

    [Column("state_id")]
    public int StateId { get; set; }

    /// <summary>
    /// Both dates are nullable, so an exemption may have no start or no end.
    /// </summary>
    [Column("effective_date")]
    public DateOnly? EffectiveDate { get; set; }

    [Column("expiration_date")]
    public DateOnly? ExpirationDate { get; set; }

    /// <summary>
    /// Company points at Counterparty through CompanyId; both navigations are required, matching
    /// the non-nullable ids.
    /// </summary>
    [ForeignKey("CompanyId")]
    public virtual Counterparty Company { get; set; } = null!;

    [ForeignKey("StateId")]
    public virtual State State { get; set; } = null!;
}
