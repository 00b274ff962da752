namespace Fast.Models.Enums;

/// <summary>
/// How an index suffix averages its prices: AD (Average) takes every day, TD (TradeDays) only
/// business days.
/// </summary>
public enum PriceCalcType
{
    Average = 0,
    TradeDays = 1
}
