namespace Fast.Shared.Logic.FileService;

/// <summary>
/// Chooses the sub-folder a file is kept in from its name; an empty name means the base folder.
/// </summary>
public interface IShardingStrategy
{
    string GetShardFolderName(string fileName);
    bool IsGuidFileName(string fileName);
    string GetShardedPath(string basePath, string fileName);
}
