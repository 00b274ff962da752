/*
 * Gives the deal rows of both valuation views one read-only shape of ticket, dates and lookup ids,
 * so the same filters can run over either kind of row.
 */
namespace Fast.Logic.Valuation;

/// <summary>
/// The deal columns Valuater filters on, shared by the vw_val_deal and vw_val_deal_volume rows.
/// </summary>
public interface ValItem
{
    /// <summary>
    /// Every member is nullable, so a row may lack any of these columns.
    /// </summary>
    string? TicketNum { get; }
    DateOnly? StartDate { get; }
    DateOnly? EndDate { get; }
    DateOnly? TradingDate { get; }
    DateOnly? AccountingMonth { get; }
    int? DealStatusId { get; }
    int? BookId { get; }
    int? BrokerId { get; }
    int? BrokerAccountId { get; }
    /// <summary>
    /// The deal's side; ValParams compares its buy/sell settings with values such as 1 and -1.
    /// </summary>
    int? BuyButton { get; }
    int? ProductId { get; }
    int? CounterpartyId { get; }
    int? DealPurposeId { get; }
    int? PhysicalDealTypeId { get; }
    int? HypotheticalId { get; }
    int? InternalEntityId { get; }
    int? PipelineId { get; }
    int? PipelineSourceDeliveryId { get; }
    int? PointId { get; }
    int? PortfolioId { get; }
    int? PriceIndexId { get; }
    int? PriceIndexId2 { get; }
    int? RegionId { get; }
    int? StrategyId { get; }
    int? TraderId { get; }
    int? TransactionTypeId { get; }
    int? IsPooledFutureDeal { get; }
    string? WaspNum { get; }
}
