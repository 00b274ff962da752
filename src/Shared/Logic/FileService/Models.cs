/*
 * Plain data types the file service returns: a download result that owns its stream, item
 * metadata, and a per-item outcome for batch operations.
 */
namespace Fast.Shared.Logic.FileService
{
    /// <summary>
    /// Stream starts as Stream.Null and Success as true, so a failed download must set Success to
    /// false itself. Dispose disposes whichever stream is held, so the result owns that stream.
    /// </summary>
    public class FileDownloadResult : IDisposable
    {
        public Stream Stream { get; set; } = Stream.Null;
        public string ContentType { get; set; } = "application/octet-stream";
        public string FileName { get; set; } = string.Empty;
        public long? Size { get; set; }
        public DateTime? LastModified { get; set; }
        public bool Success { get; set; } = true;
        public string? ErrorMessage { get; set; }

        public void Dispose()
        {
            Stream?.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// File or directory metadata
    /// </summary>
    public class FileItemInfo
    {
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime? CreatedDate { get; set; }
        public DateTime? LastModifiedDate { get; set; }
        public string? ContentType { get; set; }
        public string? WebUrl { get; set; }
        public string? Id { get; set; }
    }

    /// <summary>
    /// Batch operation result
    /// </summary>
    public class BatchOperationResult
    {
        /// <summary>
        /// Success starts false, so a result counts as a failure until it is set to true.
        /// </summary>
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public Exception? Exception { get; set; }
        public string FolderName { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
    }
}
