namespace Fast.Logic.Valuation;

/// <summary>
/// What Valuater values: the position ranges (required), the as-of date (default today), the
/// target unit and currency, the deal filters (an empty list or null filters nothing) and the
/// price adjustments.
/// </summary>
public class ValParams
{
    public DateOnly AsOfDate { get; set; }
    public List<DateRange> PositionDateRanges { get; set; } = [];
    public List<DateRange> AccountingMonthRanges { get; set; } = [];
    public List<DateRange> TradeDateRanges { get; set; } = [];
    public string? TicketNum { get; set; }
    public int? UnitOfMeasureId { get; set; }
    public int CurrencyId { get; set; }
    public bool IncludeSosDeals { get; set; }
    public bool IncludeBasisInContractPrice { get; set; }
    public int? BuySell { get; set; }
    public List<int> BookIds { get; set; } = [];
    public List<int> BrokerIds { get; set; } = [];
    public List<int> BrokerAccountIds { get; set; } = [];
    public List<int> ProductIds { get; set; } = [];
    public List<int> CounterpartyIds { get; set; } = [];
    public List<int> DealPurposeIds { get; set; } = [];
    public List<int> DealStatusIds { get; set; } = [];
    public List<int> DealTypeIds { get; set; } = [];
    public List<int> InternalEntityIds { get; set; } = [];
    public List<int> PipelineIds { get; set; } = [];
    public List<int> PointIds { get; set; } = [];
    public List<int> PortfolioIds { get; set; } = [];
    public List<int> PriceIndexIds { get; set; } = [];
    public List<int> RegionIds { get; set; } = [];
    public List<int> StrategyIds { get; set; } = [];
    public List<int> TraderIds { get; set; } = [];
    public List<int> TransactionTypeIds { get; set; } = [];
    public int? Hypothetical { get; set; }
    public bool? IsPooledFutureDeal { get; set; }
    public bool? IsWaspNumNull { get; set; }

    /// <summary>
    /// Which side's fixed-price physical deals get a cost taken off the contract price: a
    /// BuyButton value (1, -1) or BuyButtonTypes.Base for both; null for none.
    /// </summary>
    public int? ExecutionMarginBuySell { get; set; }
    public int? MarginBuySell { get; set; }
    public int? NymexExecutionBuySell { get; set; }
    public int? BasisBuySell { get; set; }
}
