namespace Fast.Models.Enums;

/// <summary>
/// How a DateRange shows itself: one date, or a month range.
/// </summary>
public enum DateStyle
{
    Unknown = 0,
    OneDate = 1,
    MonthRange = 2
}
