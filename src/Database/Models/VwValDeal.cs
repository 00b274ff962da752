/*
 * Maps vw_val_deal onto the shared deal columns of ValItemRow, plus the pricing, unit, cost and
 * volume fields the valuation needs. As a keyless entity it is read without change tracking and
 * cannot be saved through EF Core.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

/// <summary>
/// Read-only view vw_val_deal: one row per deal with the columns the valuation reads, including
/// the index types of its two price indexes.
/// </summary>
[Keyless]
public class VwValDeal : ValItemRow
{
    [Column("id")]
    public int? Id { get; set; }

    [Column("master_deal_id")]
    public int? MasterDealId { get; set; }

    [Column("master_ticket_num", TypeName = "citext")]
    public string? MasterTicketNum { get; set; }

    /// <summary>
    /// Holds a PriceIndexTypes value for PriceIndexId; PriceIndexType2 does the same for
    /// PriceIndexId2.
    /// </summary>
    [Column("price_index_type")]
    public int? PriceIndexType { get; set; }

    [Column("price_index_type2")]
    public int? PriceIndexType2 { get; set; }

    /// <summary>
    /// A SettleTypes id: 1 is Business, 2 is Calendar.
    /// </summary>
    [Column("settle_type_id")]
    public int? SettleTypeId { get; set; }

    /// <summary>
    /// One number, two readings: 3 is EqualDaily under VolumeTypes for a swap, but
    /// MonthlyRateSpread under PhysicalVolumeType for a physical deal.
    /// </summary>
    [Column("volume_type_id")]
    public int? VolumeTypeId { get; set; }

    [Column("num_of_contracts")]
    public int? NumOfContracts { get; set; }

    /// <summary>
    /// A FixedPriceButtons value: 0 is No, 1 is Yes.
    /// </summary>
    [Column("fixed_price_button")]
    public int? FixedPriceButton { get; set; }

    [Column("unit_fixed_price_id")]
    public int? UnitFixedPriceId { get; set; }

    [Column("unit_tax_credit_id")]
    public int? UnitTaxCreditId { get; set; }

    [Column("unit_commodity_price_id")]
    public int? UnitCommodityPriceId { get; set; }

    [Column("unit_basis_price_id")]
    public int? UnitBasisPriceId { get; set; }

    [Column("unit_prem_disc_price_id")]
    public int? UnitPremDiscPriceId { get; set; }

    [Column("unit_of_commodity_measure_id")]
    public int? UnitOfCommodityMeasureId { get; set; }

    [Column("unit_of_measure_id")]
    public int? UnitOfMeasureId { get; set; }

    [Column("market_posting_index_id")]
    public int? MarketPostingIndexId { get; set; }

    /// <summary>
    /// Marks deals whose volumes vary by date; those volumes are rows of vw_val_deal_volume.
    /// </summary>
    [Column("is_variable_volume")]
    public bool? IsVariableVolume { get; set; }

    [Column("volume")]
    public double? Volume { get; set; }

    [Column("basis")]
    public double? Basis { get; set; }

    [Column("premium_or_discount")]
    public double? PremiumOrDiscount { get; set; }

    [Column("fixed_price")]
    public double? FixedPrice { get; set; }

    [Column("tax_credit")]
    public double? TaxCredit { get; set; }

    [Column("cost_execution_margin")]
    public double? CostExecutionMargin { get; set; }

    [Column("cost_sales_margin")]
    public double? CostSalesMargin { get; set; }

    [Column("cost_nymex_execution")]
    public double? CostNymexExecution { get; set; }

    [Column("tne_fuel_percent")]
    public double? TnEFuelPercent { get; set; }

    [Column("tne_expense")]
    public double? TnEExpense { get; set; }
}
