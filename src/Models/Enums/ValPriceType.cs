namespace Fast.Models.Enums;

/// <summary>
/// Which price a valuation cache entry holds (Pricer's ValPriceKey and ValPriceEquationKey).
/// </summary>
public enum ValPriceType
{
    ForwardPrice = 1,
    PostedOrForwardPrice = 2,
    MostRecentPostedPrice = 3,
    PostedAvgPrice = 4
}
