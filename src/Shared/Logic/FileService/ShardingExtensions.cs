/*
 * Helpers over IShardingStrategy: one names and creates a file's shard folder, the other joins
 * segments with forward slashes.
 */
namespace Fast.Shared.Logic.FileService;

public static class ShardingExtensions
{
    /// <summary>
    /// Returns the shard name relative to basePath and creates &lt;basePath&gt;/&lt;shard&gt; only
    /// when that name is non-empty and createIfNotExists is true.
    /// </summary>
    public static string CreateShardedSubdirectory(this IShardingStrategy strategy, 
        string basePath, string fileName, bool createIfNotExists = true)
    {
        string shardFolder = strategy.GetShardFolderName(fileName);
        if (!string.IsNullOrEmpty(shardFolder) && createIfNotExists)
        {
            string fullShardPath = Path.Combine(basePath, shardFolder);
            Directory.CreateDirectory(fullShardPath);
        }
        return shardFolder;
    }
    
    /// <summary>
    /// Drops blank segments and trims slashes at each end, so "/a/", "", "b\\" give "a/b".
    /// </summary>
    public static string CombineSharePointPaths(params string[] paths)
    {
        var filtered = paths.Where(p => !string.IsNullOrWhiteSpace(p))
                            .Select(p => p.Trim('/').Trim('\\'));
        return string.Join("/", filtered);
    }
}
