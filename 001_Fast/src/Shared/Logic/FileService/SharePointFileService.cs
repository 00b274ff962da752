namespace Fast.Shared.Logic.FileService;

public class SharePointFileService : LocalFileService
{
    public SharePointFileService(FileServiceConfig config, IShardingStrategy? shardingStrategy = null) : base(config, shardingStrategy)
    {
        throw new NotSupportedException("SharePoint storage is not written yet; set UseLocalFiles to true.");
    }
}
