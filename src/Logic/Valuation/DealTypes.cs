namespace Fast.Logic.Valuation;

/// <summary>
/// Transaction type ids of the deal table. Valuater prices 1, 9 and 11 daily, 3 monthly and
/// 5, 6 and 7 by their index type; 7 is the one with a second index.
/// </summary>
public enum TransactionTypes
{
    Physical = 1,
    FuturesEFP = 3,
    BasisBuySwap = 5,
    FixedPriceSwap = 6,
    Basis = 7,
    Freight = 9,
    CrudeFixedPrice = 11
}

/// <summary>
/// Index type of a deal's price index (market_index.index_type_id): 0 is a daily index, which
/// prices each day as posted, 1 monthly, 2 hybrid.
/// </summary>
public enum PriceIndexTypes
{
    Fixed = 0,
    Monthly = 1,
    Hybrid = 2
}

public enum SettleTypes
{
    Business = 1,
    Calendar = 2
}

/// <summary>
/// Volume type ids (volume_type table) as swaps read them; the same ids as PhysicalVolumeType.
/// </summary>
public enum VolumeTypes
{
    WholeMonth = 1,
    EqualMonthly = 2,
    EqualDaily = 3,
    Other = 4
}

/// <summary>
/// Volume type ids as physical deals read them: AsEntered is a daily volume, Total a monthly
/// total, MonthlyRateSpread a total spread over the deal's days.
/// </summary>
public enum PhysicalVolumeType
{
    AsEntered = 1,
    Total = 2,
    MonthlyRateSpread = 3
}

/// <summary>
/// Physical deal type ids.
/// </summary>
public enum DealTypes
{
    Buy = 1,
    Sell = 2
}

public enum FixedPriceButtons
{
    No = 0,
    Yes = 1
}

/// <summary>
/// A buy/sell filter value: Buy and Sell match the deal's buy button, Base matches both.
/// </summary>
public enum BuyButtonTypes
{
    Base = 0,
    Buy = 1,
    Sell = -1
}
