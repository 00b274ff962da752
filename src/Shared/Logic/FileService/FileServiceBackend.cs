namespace Fast.Shared.Logic.FileService;

/// <summary>
/// The storage backend an exception came from.
/// </summary>
public enum FileServiceBackend
{
    Unknown,
    Local,
    SharePoint
}
