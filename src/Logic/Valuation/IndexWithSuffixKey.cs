namespace Fast.Logic.Valuation;

/// <summary>
/// Cache key of an averaged suffix price (index, suffix such as CMTD, product, month, and whether
/// the price is converted to the target unit).
/// </summary>
public record IndexWithSuffixKey(int IndexId, string Suffix, int ProductId, DateOnly Date, bool IsConverted = true);
