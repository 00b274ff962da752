namespace Fast.Models.Enums;

/// <summary>
/// Number formats of DocBaseOpenXml.FormatNum: n = number, c = currency, p = percent; the digit is
/// the number of decimals.
/// </summary>
public enum NumFormat
{
    n0, n1, n2, n3, n4, n5,
    c2, c3, c4, c5,
    p2, p3, p4, p5, p6
}
