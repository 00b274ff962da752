namespace Fast.Database.Interfaces;

/// <summary>
/// The fields every saved filter parameter has; FilterParameterItem converts them both ways.
/// </summary>
public interface IFilterParameter
{
    int Id { get; set; }
    string Name { get; set; }
    int FilterId { get; set; }
    string Preview { get; set; }
    string Value1 { get; set; }
    string? Value2 { get; set; }
}
