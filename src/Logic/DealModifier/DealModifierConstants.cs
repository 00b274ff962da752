namespace Fast.Logic.DealModifier;

/// <summary>
/// Transaction type ids of the deal table, as the WASP helpers compare them.
/// </summary>
public enum TransactionTypeConstants
{
    PHYSICAL = 1,
    FUTURES = 3
}

/// <summary>
/// Deal purpose ids; only the corporate asset hedge purpose gets WASP numbers.
/// </summary>
public enum DealPurposeConstants
{
    ASSET_CORPORATE = 1
}

/// <summary>
/// The deal's buy button: 1 when the company buys, -1 when it sells.
/// </summary>
public enum BuyButtonConstants
{
    BUY_COMPANY = 1,
    SELL_COMPANY = -1
}
