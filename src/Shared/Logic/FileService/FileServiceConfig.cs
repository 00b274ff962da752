namespace Fast.Shared.Logic.FileService
{
    /// <summary>
    /// Container for both backends' settings; the constructor ensures no nested section is null.
    /// </summary>
    public class FileServiceConfig
    {
        /// <summary>
        /// An empty contentRootPath is kept as given; nothing here checks it.
        /// </summary>
        public FileServiceConfig(string contentRootPath = "")
        {
            ContentRootPath = contentRootPath;
            // Replacing this dictionary through the setter is allowed and may leave it null.
            LocalFolderMappings = new Dictionary<string, string>();
            SharePoint = new SharePointConfiguration();
            Performance = new PerformanceConfiguration();
            // The "FileService" section of the settings fills what it names (SharePoint, ...).
            ProgramShared.FileServiceSettings?.Bind(this);
        }

        /// <summary>
        /// The content root path used when ProgramShared.UseLocalFiles is enabled.
        /// </summary>
        public string ContentRootPath { get; set; }

        /// <summary>
        /// Maps logical folder names to physical paths when using local files.
        /// Key: logical folder name (e.g., "employee-files")
        /// Value: physical path (can be relative to ContentRootPath or absolute)
        /// </summary>
        public Dictionary<string, string> LocalFolderMappings { get; set; }

        /// <summary>
        /// SharePoint-specific configuration
        /// </summary>
        public SharePointConfiguration SharePoint { get; set; }

        /// <summary>
        /// Performance tuning configuration
        /// </summary>
        public PerformanceConfiguration Performance { get; set; }
    }

    /// <summary>
    /// SharePoint Graph API configuration
    /// </summary>
    public class SharePointConfiguration
    {
        /// <summary>
        /// Azure AD Tenant ID
        /// </summary>
        public string? TenantId { get; set; }

        /// <summary>
        /// Application (Client) ID for Graph API access
        /// </summary>
        public string? ClientId { get; set; }

        /// <summary>
        /// Client Secret or Certificate Thumbprint for authentication
        /// </summary>
        public string? ClientSecret { get; set; }

        /// <summary>
        /// SharePoint Site Name or ID
        /// Format: "site-name" or site-id (GUID)
        /// </summary>
        public string SiteName { get; set; } = "valmerel.sharepoint.com:/sites/T-Rex";

        /// <summary>
        /// Document Library (Drive) Name
        /// </summary>
        public string DriveName { get; set; } = "documents";

        /// <summary>
        /// Maximum file size for simple upload (bytes)
        /// Files larger than this use chunked upload
        /// Default: 4 MB
        /// </summary>
        public long MaxSimpleUploadSize { get; set; } = 4 * 1024 * 1024;

        /// <summary>
        /// Chunk size for large file uploads (bytes)
        /// Must be multiple of 320 KB (327,680)
        /// Default: 5 MB
        /// </summary>
        public int UploadChunkSize { get; set; } = 5 * 1024 * 1024;

        /// <summary>
        /// Graph API base URL; a local run points it at the stand-in stubs/graph
        /// </summary>
        public string GraphBaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";

        /// <summary>
        /// Token endpoint for the client credentials sign-in; {0} is replaced by TenantId
        /// </summary>
        public string TokenUrl { get; set; } = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";
    }

    /// <summary>
    /// Performance tuning parameters
    /// </summary>
    public class PerformanceConfiguration
    {
        /// <summary>
        /// Maximum degree of parallelism for batch operations (default: 4)
        /// </summary>
        public int MaxDegreeOfParallelism { get; set; } = 4;

        /// <summary>
        /// Maximum batch size for Graph API batch requests (default: 20)
        /// </summary>
        public int MaxBatchSize { get; set; } = 20;

        /// <summary>
        /// Maximum retry attempts for transient failures (default: 3)
        /// </summary>
        public int MaxRetryAttempts { get; set; } = 3;

        /// <summary>
        /// Initial retry delay in milliseconds (default: 1000ms)
        /// </summary>
        public int InitialRetryDelayMs { get; set; } = 1000;

        /// <summary>
        /// Maximum retry delay in milliseconds (default: 30000ms = 30s)
        /// </summary>
        public int MaxRetryDelayMs { get; set; } = 30000;

        /// <summary>
        /// Folder listing cache TTL in seconds (default: 300 = 5 minutes)
        /// </summary>
        public int CacheTtlSeconds { get; set; } = 300;

        /// <summary>
        /// Circuit breaker: number of failures before opening circuit (default: 5)
        /// </summary>
        public int CircuitBreakerFailureThreshold { get; set; } = 5;

        /// <summary>
        /// Circuit breaker: seconds to wait before attempting to close circuit (default: 60)
        /// </summary>
        public int CircuitBreakerResetTimeoutSeconds { get; set; } = 60;
    }
}
