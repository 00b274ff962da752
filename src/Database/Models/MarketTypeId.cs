namespace Fast.Database.Models;

/// <summary>
/// market_price.market_type_id. Future is the forward curve, the value Pricer and Valuater read as
/// IndexType.Forward (1).
/// </summary>
public enum MarketTypeId
{
    Future = 1
}
