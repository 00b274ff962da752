/*
 * Maps one deal row: its dates, the many lookup ids that classify it, and its price and volume
 * figures. Some ids load their row through a navigation at the end of the class, while others,
 * such as book, broker, pipeline, point and trader, are plain ids with no navigation here. Two
 * foreign keys point into Counterparty and four into UnitPriceCombination, and attributes keep
 * each of those relationships apart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Fast.Database.Models;

[Table("deal")]
public class Deal
{
    [Key]
    [Column("id")]
    public int Id { get; set; }

    [Column("ticket_num", TypeName = "citext")]
    public string? TicketNum { get; set; }

    /// <summary>
    /// All deal dates are nullable DateOnly values, so a row may lack a trading, start or end date,
    /// and date range filters have to handle null.
    /// </summary>
    [Column("trading_date")]
    public DateOnly? TradingDate { get; set; }

    [Column("start_date")]
    public DateOnly? StartDate { get; set; }

    [Column("end_date")]
    public DateOnly? EndDate { get; set; }

    [Column("accounting_month")]
    public DateOnly? AccountingMonth { get; set; }

    [Column("book_id")]
    public int? BookId { get; set; }

    /// <summary>
    /// BrokerId is the only lookup id here that is not nullable, so every deal row must carry a
    /// broker id.
    /// </summary>
    [Column("broker_id")]
    public int BrokerId { get; set; }

    [Column("broker_account_id")]
    public int? BrokerAccountId { get; set; }

    /// <summary>
    /// 1 buy, -1 sell.
    /// </summary>
    [Column("buy_button")]
    public int? BuyButton { get; set; }

    [Column("product_id")]
    public int? ProductId { get; set; }

    [Column("counterparty_id")]
    public int? CounterpartyId { get; set; }

    [Column("internal_entity_id")]
    public int? InternalEntityId { get; set; }

    [Column("deal_purpose_id")]
    public int? DealPurposeId { get; set; }

    [Column("deal_status_id")]
    public int? DealStatusId { get; set; }

    [Column("physical_deal_type_id")]
    public int? PhysicalDealTypeId { get; set; }

    [Column("hypothetical_id")]
    public int? HypotheticalId { get; set; }

    [Column("pipeline_id")]
    public int? PipelineId { get; set; }

    [Column("pipeline_source_delivery_id")]
    public int? PipelineSourceDeliveryId { get; set; }

    [Column("point_id")]
    public int? PointId { get; set; }

    [Column("portfolio_id")]
    public int? PortfolioId { get; set; }

    [Column("price_index_id")]
    public int? PriceIndexId { get; set; }

    /// <summary>
    /// A second price index id beside PriceIndexId; neither loads a price index row through a
    /// navigation here.
    /// </summary>
    [Column("price_index_id2")]
    public int? PriceIndexId2 { get; set; }

    [Column("region_id")]
    public int? RegionId { get; set; }

    [Column("strategy_id")]
    public int? StrategyId { get; set; }

    [Column("trader_id")]
    public int? TraderId { get; set; }

    [Column("transaction_type_id")]
    public int? TransactionTypeId { get; set; }

    /// <summary>
    /// 0 or 1, not a bool.
    /// </summary>
    [Column("is_pooled_future_deal")]
    public int? IsPooledFutureDeal { get; set; }

    [Column("wasp_num", TypeName = "citext")]
    public string? WaspNum { get; set; }

    [Column("netting_contract_number", TypeName = "citext")]
    public string? NettingContractNumber { get; set; }

    [Column("num_of_contracts")]
    public int? NumOfContracts { get; set; }

    /// <summary>
    /// Prices and volumes on a deal are double, while the crude and gas actuals use decimal, so
    /// sums taken across both need a conversion.
    /// </summary>
    [Column("fixed_price")]
    public double? FixedPrice { get; set; }

    [Column("hedge_fee")]
    public double? HedgeFee { get; set; }

    [Column("settle_type_id")]
    public int? SettleTypeId { get; set; }

    [Column("fixed_price_button")]
    public int? FixedPriceButton { get; set; }

    [Column("market_posting_index_id")]
    public int? MarketPostingIndexId { get; set; }

    /// <summary>
    /// Per-day volumes for a variable-volume deal are kept as DealVolume rows keyed by DealId,
    /// beside the single Volume column here.
    /// </summary>
    [Column("is_variable_volume")]
    public bool? IsVariableVolume { get; set; }

    [Column("volume")]
    public double? Volume { get; set; }

    [Column("basis")]
    public double? Basis { get; set; }

    [Column("premium_or_discount")]
    public double? PremiumOrDiscount { get; set; }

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

    [Column("b2fgroup_id")]
    public int? B2fgroupId { get; set; }

    [Column("volume_type_id")]
    public int? VolumeTypeId { get; set; }

    [Column("unit_basis_price_id")]
    public int? UnitBasisPriceId { get; set; }

    [Column("unit_fixed_price_id")]
    public int? UnitFixedPriceId { get; set; }

    [Column("unit_prem_disc_price_id")]
    public int? UnitPremDiscPriceId { get; set; }

    [Column("unit_tax_credit_id")]
    public int? UnitTaxCreditId { get; set; }

    [ForeignKey("CounterpartyId")]
    public virtual Counterparty? Counterparty { get; set; }

    /// <summary>
    /// InternalEntity is also a Counterparty; since two keys share a target type, each navigation
    /// needs its own ForeignKey attribute, and neither has an inverse collection on Counterparty.
    /// </summary>
    [ForeignKey("InternalEntityId")]
    public virtual Counterparty? InternalEntity { get; set; }

    [ForeignKey("ProductId")]
    public virtual Product? Product { get; set; }

    [ForeignKey("DealPurposeId")]
    public virtual DealPurposeType? DealPurpose { get; set; }

    [ForeignKey("B2fgroupId")]
    public virtual B2fgroup? B2fgroup { get; set; }

    /// <summary>
    /// Pairs with VolumeType.Deals, so a loaded volume type can bring all of its deals with it.
    /// </summary>
    [InverseProperty("Deals")]
    [ForeignKey("VolumeTypeId")]
    public virtual VolumeType? VolumeType { get; set; }

    /// <summary>
    /// Four price units point into UnitPriceCombination (basis, fixed, premium or discount, and tax
    /// credit); each InverseProperty names a separate collection there, which is how EF tells the
    /// four relationships apart.
    /// </summary>
    [InverseProperty("DealUnitBasisPrices")]
    [ForeignKey("UnitBasisPriceId")]
    public virtual UnitPriceCombination? UnitBasisPrice { get; set; }

    [InverseProperty("DealUnitFixedPrices")]
    [ForeignKey("UnitFixedPriceId")]
    public virtual UnitPriceCombination? UnitFixedPrice { get; set; }

    [InverseProperty("DealUnitPremDiscPrices")]
    [ForeignKey("UnitPremDiscPriceId")]
    public virtual UnitPriceCombination? UnitPremDiscPrice { get; set; }

    [InverseProperty("DealUnitTaxCredits")]
    [ForeignKey("UnitTaxCreditId")]
    public virtual UnitPriceCombination? UnitTaxCredit { get; set; }
}
