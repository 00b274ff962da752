using System.Text.RegularExpressions;

namespace Fast.Logic.Extensions;

public static class ValuationExtensions
{
    /// <summary>
    /// A key that sorts ticket numbers by their numbers' values: "GAS9" before "GAS10".
    /// </summary>
    public static string TicketSort(this string? ticketNum)
    {
        return Regex.Replace(ticketNum ?? "", @"\d+", m => m.Value.PadLeft(20, '0'));
    }

    /// <summary>
    /// The smallest of the flags, false before true: true only when every item gives true.
    /// </summary>
    public static bool MinBool<T>(this IEnumerable<T> source, Func<T, bool> selector)
    {
        return source.All(selector);
    }
}
