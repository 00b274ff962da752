/*
 * Declares, as properties of an abstract base, the deal columns that vw_val_deal and
 * vw_val_deal_volume share. Each keyless view type inherits them and adds its own, so a filter
 * written once against these properties works on either set. Because the base derives from
 * ValItem, rows of both views can go wherever a ValItem is expected. Every property is nullable,
 * so a view column that returns NULL loads without error.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Fast.Logic.Valuation;

namespace Fast.Database.Models;

/// <summary>
/// The deal columns that both valuation views, vw_val_deal and vw_val_deal_volume, return and
/// Valuater filters on. Not mapped itself: each view type takes these columns from it.
/// </summary>
public abstract class ValItemRow : ValItem
{
    /// <summary>
    /// Held as citext, so equality tests in the database ignore letter case.
    /// </summary>
    [Column("ticket_num", TypeName = "citext")]
    public string? TicketNum { get; set; }

    [Column("start_date")]
    public DateOnly? StartDate { get; set; }

    [Column("end_date")]
    public DateOnly? EndDate { get; set; }

    [Column("trading_date")]
    public DateOnly? TradingDate { get; set; }

    [Column("accounting_month")]
    public DateOnly? AccountingMonth { get; set; }

    [Column("deal_status_id")]
    public int? DealStatusId { get; set; }

    [Column("book_id")]
    public int? BookId { get; set; }

    [Column("broker_id")]
    public int? BrokerId { get; set; }

    [Column("broker_account_id")]
    public int? BrokerAccountId { get; set; }

    /// <summary>
    /// An int, not a bool: the sign carries the side, as BuyButtonConstants defines.
    /// </summary>
    [Column("buy_button")]
    public int? BuyButton { get; set; }

    [Column("product_id")]
    public int? ProductId { get; set; }

    [Column("counterparty_id")]
    public int? CounterpartyId { get; set; }

    [Column("deal_purpose_id")]
    public int? DealPurposeId { get; set; }

    [Column("physical_deal_type_id")]
    public int? PhysicalDealTypeId { get; set; }

    [Column("hypothetical_id")]
    public int? HypotheticalId { get; set; }

    [Column("internal_entity_id")]
    public int? InternalEntityId { get; set; }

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
    /// The second price index; TransactionTypes names Basis (7) as the only type that has one.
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
    /// The view returns an int here rather than a bool, so tests compare it with a number.
    /// </summary>
    [Column("is_pooled_future_deal")]
    public int? IsPooledFutureDeal { get; set; }

    [Column("wasp_num", TypeName = "citext")]
    public string? WaspNum { get; set; }
}
