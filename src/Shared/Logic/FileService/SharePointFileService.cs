/*
 * Stores files in a SharePoint document library through Microsoft Graph. Each file operation
 * builds a drive path from folder, optional shard and file name, checks that it stays inside the
 * folder, turns it into an item URL under the site's drive and sends the request through
 * SendAsync, which attaches a cached app token, retries throttled answers and maps HTTP errors to
 * file service exceptions. Tokens and the drive id are kept in static dictionaries per
 * configuration. WrapAsync turns any remaining failure into a FileServiceException, and the
 * blocking methods wait on their async counterparts.
 */
using System.Collections.Concurrent;
using System.IO.Enumeration;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Fast.Shared.Logic.FileService;

/// <summary>
/// SharePoint implementation of IFileService over the Microsoft Graph drive API: an app token by
/// client credentials, the document library (drive) of the configured site, and items addressed by
/// path, "folder[/shard]/file", as the local backend lays them out.
/// </summary>
public class SharePointFileService : IFileService
{
    /// <summary>
    /// One client for every instance, so connections are reused; a request running longer than five
    /// minutes is cancelled, which bounds each simple upload, each chunk and each download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    // Tokens and drive ids are shared by every instance with the same settings.
    private static readonly ConcurrentDictionary<string, (string Token, DateTime Expires)> Tokens = new();
    /// <summary>
    /// Keyed by Graph base URL, site and drive name; DriveUrlAsync fills it on first use and
    /// nothing here removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> DriveIds = new();

    private readonly FileServiceConfig _config;
    private readonly SharePointConfiguration _sp;
    private readonly IShardingStrategy _shardingStrategy;

    /// <summary>
    /// config is required; its SharePoint settings are captured here, its Performance settings read
    /// at each request. Without a strategy, DefaultShardingStrategy picks the shards.
    /// </summary>
    public SharePointFileService(FileServiceConfig config, IShardingStrategy? shardingStrategy = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _sp = config.SharePoint;
        _shardingStrategy = shardingStrategy ?? new DefaultShardingStrategy();
    }

    public string GetShardFolderName(string fileName) => _shardingStrategy.GetShardFolderName(fileName);

    /// <summary>
    /// The drive path "folder/shard/file"; a path that leaves the folder throws
    /// UnauthorizedAccessException, as on local files.
    /// </summary>
    public string ResolvePath(string folderName, string fileName, bool useSharding = true)
    {
        // With sharding off the shard is empty, so the file is placed straight in the folder.
        string shard = useSharding ? _shardingStrategy.GetShardFolderName(fileName) : "";
        return EnsureInsideFolder(folderName, ShardingExtensions.CombineSharePointPaths(folderName, shard, fileName));
    }

    /// <summary>
    /// Folder paths for directory operations; a null sub-folder means the folder itself.
    /// </summary>
    private static string ResolveFolderPath(string folderName, string? subFolder = null) =>
        EnsureInsideFolder(folderName, ShardingExtensions.CombineSharePointPaths(folderName, subFolder ?? ""));

    /// <summary>
    /// Splits on both slash kinds and drops empty segments, so A//B\C/ becomes A/B/C; a '.' segment
    /// is dropped and '..' removes the segment before it.
    /// </summary>
    private static string Normalize(string path)
    {
        var parts = new List<string>();
        foreach (var segment in path.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "..")
            {
                // A '..' with nothing left to remove would climb above the drive root, so it
                // throws instead of being ignored.
                if (parts.Count == 0)
                    throw new UnauthorizedAccessException($"Path is outside of the drive: {path}");
                parts.RemoveAt(parts.Count - 1);
            }
            else if (segment != ".")
                parts.Add(segment);
        }
        return string.Join("/", parts);
    }

    private static string EnsureInsideFolder(string folderName, string path)
    {
        // Both sides are normalized before comparing, so 'Docs/' and 'Docs' match and a '..' that
        // climbs out is caught; the '/' added to the prefix stops 'Docs2/x' from passing as inside
        // 'Docs'.
        string folder = Normalize(folderName), full = Normalize(path);
        if (full != folder && !full.StartsWith(folder + "/", StringComparison.Ordinal))
            throw new UnauthorizedAccessException($"Path is outside of the folder: {path}");
        return full;
    }

    // ---- Graph plumbing ----

    private async Task<string> GetTokenAsync(string? folderName, string? fileName)
    {
        // The key covers every setting that shapes the token request, so instances with different
        // credentials or tenants never share a token.
        string key = $"{_sp.TokenUrl}|{_sp.TenantId}|{_sp.ClientId}|{_sp.ClientSecret}";
        if (Tokens.TryGetValue(key, out var cached) && cached.Expires > DateTime.UtcNow)
            return cached.Token;
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = _sp.ClientId ?? "",
            ["client_secret"] = _sp.ClientSecret ?? "",
            ["scope"] = "https://graph.microsoft.com/.default",
            ["grant_type"] = "client_credentials"
        });
        // TokenUrl is a format string whose {0} receives the tenant id.
        using var response = await Http.PostAsync(string.Format(_sp.TokenUrl, _sp.TenantId), form);
        string body = await response.Content.ReadAsStringAsync();
        // A failed token request is reported as access denied for the item being handled, with the
        // status code and response body as the inner exception.
        if (!response.IsSuccessStatusCode)
            throw new FileServiceAccessDeniedException(folderName ?? "", fileName,
                new HttpRequestException($"Token request failed ({(int)response.StatusCode}): {body}"), FileServiceBackend.SharePoint);
        var json = JsonNode.Parse(body)!;
        string token = json["access_token"]!.GetValue<string>();
        // Renewed a minute before it runs out.
        Tokens[key] = (token, DateTime.UtcNow.AddSeconds(json["expires_in"]!.GetValue<int>() - 60));
        return token;
    }

    /// <summary>
    /// Sends a Graph request built by makeRequest, retrying throttled answers (429, 503) after
    /// their Retry-After or a growing delay, then maps errors to the file service exceptions.
    /// A 404 is returned to the caller when notFoundOk, otherwise thrown as not found.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> makeRequest, string? folderName, string? fileName,
        bool notFoundOk = false, bool withToken = true)
    {
        // Retry count and delays come from the Performance settings.
        var perf = _config.Performance;
        for (int attempt = 0; ; attempt++)
        {
            // A fresh request on each attempt, because an HttpRequestMessage cannot be sent twice;
            // makeRequest must therefore build the same request every time it is called.
            var request = makeRequest();
            // The token is fetched on every attempt, so one that expires during a retry wait is
            // renewed.
            if (withToken)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetTokenAsync(folderName, fileName));
            var response = await Http.SendAsync(request);
            // These responses are returned undisposed; the caller owns them and disposes them.
            if (response.IsSuccessStatusCode || (notFoundOk && response.StatusCode == HttpStatusCode.NotFound))
                return response;

            // Every other response is disposed here once its body has been read into the message.
            using (response)
            {
                string body = await response.Content.ReadAsStringAsync();
                string message = $"Graph {(int)response.StatusCode} {request.Method} {request.RequestUri?.AbsolutePath}: {GraphError(body)}";
                switch (response.StatusCode)
                {
                    case HttpStatusCode.TooManyRequests:
                    case HttpStatusCode.ServiceUnavailable:
                        // Retry-After may come as seconds or as a date; a date is turned into a
                        // wait from now, which can be negative.
                        var retryAfter = response.Headers.RetryAfter?.Delta
                            ?? (response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow);
                        // attempt counts from 0, so with MaxRetryAttempts 3 a request is sent four
                        // times before the throttled exception is thrown.
                        if (attempt >= perf.MaxRetryAttempts)
                            throw new FileServiceThrottledException(message, retryAfter, FileServiceBackend.SharePoint);
                        // Without Retry-After the wait doubles: InitialRetryDelayMs 500 gives 500,
                        // 1000, 2000 ms. The clamp then keeps any wait between 0 and
                        // MaxRetryDelayMs, which also turns a past Retry-After date into no wait.
                        var delay = retryAfter ?? TimeSpan.FromMilliseconds(perf.InitialRetryDelayMs * Math.Pow(2, attempt));
                        await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(delay.TotalMilliseconds, 0, perf.MaxRetryDelayMs)));
                        continue;
                    // A null fileName marks a folder operation, so its 404 means a missing
                    // directory rather than a missing file; this guarded case is tested before the
                    // plain 404.
                    case HttpStatusCode.NotFound when fileName == null:
                        throw new FileServiceDirectoryNotFoundException(folderName ?? "", new HttpRequestException(message), FileServiceBackend.SharePoint);
                    case HttpStatusCode.NotFound:
                        throw new FileServiceFileNotFoundException(folderName ?? "", fileName, FileServiceBackend.SharePoint, message);
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Forbidden:
                        throw new FileServiceAccessDeniedException(folderName ?? "", fileName, new HttpRequestException(message), FileServiceBackend.SharePoint);
                    // A 409 on a file means the name is taken; for folder calls it falls to the
                    // generic exception, which EnsureFolderAsync catches.
                    case HttpStatusCode.Conflict when fileName != null:
                        throw new FileServiceFileExistsException(folderName ?? "", fileName, FileServiceBackend.SharePoint);
                    default:
                        throw new FileServiceException(message, folderName, fileName, FileServiceBackend.SharePoint);
                }
            }
        }
    }

    /// <summary>
    /// Takes error.message from a Graph error body; a body that is not JSON or lacks that field is
    /// used whole.
    /// </summary>
    private static string GraphError(string body)
    {
        try { return JsonNode.Parse(body)?["error"]?["message"]?.GetValue<string>() ?? body; }
        catch (Exception) { return body; }
    }

    private async Task<JsonNode?> GetJsonAsync(string url, string? folderName, string? fileName, bool notFoundOk = false)
    {
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), folderName, fileName, notFoundOk);
        // A 404 only gets here when notFoundOk is set, and then null stands for no such item.
        return response.StatusCode == HttpStatusCode.NotFound ? null : JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<string> DriveUrlAsync(string? folderName, string? fileName)
    {
        // Trailing slashes are trimmed so the cache key and URLs match whether or not the setting
        // ends in '/'.
        string baseUrl = _sp.GraphBaseUrl.TrimEnd('/');
        string key = $"{baseUrl}|{_sp.SiteName}|{_sp.DriveName}";
        if (!DriveIds.TryGetValue(key, out var driveId))
        {
            // Two lookups on first use: the site by SiteName, then its drives, keeping the one
            // whose name matches DriveName regardless of case.
            var site = await GetJsonAsync($"{baseUrl}/sites/{_sp.SiteName}", folderName, fileName);
            string siteId = site!["id"]!.GetValue<string>();
            var drives = await GetJsonAsync($"{baseUrl}/sites/{siteId}/drives", folderName, fileName);
            var drive = drives!["value"]!.AsArray().FirstOrDefault(d => string.Equals(d?["name"]?.GetValue<string>(), _sp.DriveName, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileServiceException($"Drive {_sp.DriveName} not found in site {_sp.SiteName}", folderName, fileName, FileServiceBackend.SharePoint);
            DriveIds[key] = driveId = drive["id"]!.GetValue<string>();
        }
        return $"{baseUrl}/drives/{driveId}";
    }

    /// <summary>
    /// The URL of an item by its drive path, plus an optional action ("content", "children", ...).
    /// </summary>
    private async Task<string> ItemUrlAsync(string path, string? action, string? folderName, string? fileName)
    {
        string drive = await DriveUrlAsync(folderName, fileName);
        // An empty path is the drive root, which Graph addresses as /root instead of with the
        // root: path form.
        if (path == "")
            return $"{drive}/root" + (action == null ? "" : "/" + action);
        // Each segment is escaped on its own so the slashes stay separators: 'Docs/a b#1.pdf' with
        // action content ends as root:/Docs/a%20b%231.pdf:/content.
        string escaped = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        return $"{drive}/root:/{escaped}" + (action == null ? "" : ":/" + action);
    }

    /// <summary>
    /// The driveItem at the path, or null when there is none.
    /// </summary>
    private async Task<JsonNode?> GetItemAsync(string path, string? folderName, string? fileName) =>
        await GetJsonAsync(await ItemUrlAsync(path, null, folderName, fileName), folderName, fileName, notFoundOk: true);

    private static FileItemInfo ToInfo(JsonNode item)
    {
        // parentReference.path reads "/drives/{id}/root:/folder/shard".
        string parent = Uri.UnescapeDataString(item["parentReference"]?["path"]?.GetValue<string>() ?? "");
        // The text after 'root:' is the parent's drive path, so '/drives/x/root:/Docs/ab' gives
        // '/Docs/ab'; a parent without it leaves the folder part empty.
        int root = parent.IndexOf("root:", StringComparison.Ordinal);
        string name = item["name"]!.GetValue<string>();
        // Size falls back to 0 and the dates stay null when Graph omits them; ContentType is only
        // present for files.
        return new FileItemInfo
        {
            Name = name,
            FullPath = ShardingExtensions.CombineSharePointPaths(root < 0 ? "" : parent[(root + 5)..], name),
            Size = item["size"]?.GetValue<long>() ?? 0,
            CreatedDate = item["createdDateTime"]?.GetValue<DateTime>(),
            LastModifiedDate = item["lastModifiedDateTime"]?.GetValue<DateTime>(),
            ContentType = item["file"]?["mimeType"]?.GetValue<string>(),
            WebUrl = item["webUrl"]?.GetValue<string>(),
            Id = item["id"]?.GetValue<string>()
        };
    }

    private async Task<List<JsonNode>> GetChildrenAsync(string path, string folderName)
    {
        var items = new List<JsonNode>();
        // Graph returns children in pages, so @odata.nextLink is followed until a page has none.
        string? url = await ItemUrlAsync(path, "children", folderName, null);
        while (url != null)
        {
            var page = await GetJsonAsync(url, folderName, null, notFoundOk: true);
            // A missing folder gives an empty list rather than an error.
            if (page == null)
                break;
            items.AddRange(page["value"]!.AsArray().Where(x => x != null)!);
            url = page["@odata.nextLink"]?.GetValue<string>();
        }
        return items;
    }

    /// <summary>
    /// Creates each missing folder of the path and returns the id of the last one.
    /// </summary>
    private async Task<string> EnsureFolderAsync(string path, string folderName)
    {
        // Recurses up to the first existing ancestor, then creates missing folders from the top
        // down: for 'Docs/ab' with only 'Docs' present, one POST creates 'ab' under 'Docs'. An
        // empty path is the root, which always resolves.
        var item = await GetItemAsync(path, folderName, null);
        if (item != null)
            return item["id"]!.GetValue<string>();
        int slash = path.LastIndexOf('/');
        // A path without a slash is created directly under the drive root.
        string parent = slash < 0 ? "" : path[..slash];
        if (parent != "")
            await EnsureFolderAsync(parent, folderName);
        string url = await ItemUrlAsync(parent, "children", folderName, null);
        // conflictBehavior fail makes Graph refuse, not rename or replace, when the name is
        // already taken; that refusal is handled below.
        var body = new JsonObject { ["name"] = path[(slash + 1)..], ["folder"] = new JsonObject(), ["@microsoft.graph.conflictBehavior"] = "fail" };
        try
        {
            using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent(body) }, folderName, null);
            return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["id"]!.GetValue<string>();
        }
        catch (FileServiceException)
        {
            // Another writer may have made it in the meantime (409).
            var made = await GetItemAsync(path, folderName, null);
            // Only an existing folder counts as success; a missing item or a file at that path
            // rethrows the original error.
            if (made?["folder"] == null)
                throw;
            return made["id"]!.GetValue<string>();
        }
    }

    private static StringContent JsonContent(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// Simple upload up to MaxSimpleUploadSize, otherwise an upload session in UploadChunkSize
    /// pieces. Either replaces an existing file; Graph creates missing parent folders.
    /// </summary>
    private async Task UploadAsync(string path, Stream content, string folderName, string fileName)
    {
        // Length and Position are needed below, so a stream that cannot seek is first copied into
        // memory.
        if (!content.CanSeek)
        {
            var buffer = new MemoryStream();
            await content.CopyToAsync(buffer);
            buffer.Position = 0;
            content = buffer;
        }
        // Counted from the current position, so only the unread remainder is uploaded.
        long length = content.Length - content.Position;
        // With MaxSimpleUploadSize of 4 MB, for example, a 3 MB file goes in one PUT and a 10 MB
        // file through an upload session.
        if (length <= _sp.MaxSimpleUploadSize)
        {
            byte[] bytes = new byte[length];
            await content.ReadExactlyAsync(bytes);
            // conflictBehavior replace overwrites any file already at the path.
            string url = await ItemUrlAsync(path, "content", folderName, fileName) + "?@microsoft.graph.conflictBehavior=replace";
            using var _ = await SendAsync(() => new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(bytes) }, folderName, fileName);
            return;
        }

        // The session call returns an uploadUrl; the chunks are then PUT to it in order.
        string sessionUrl = await ItemUrlAsync(path, "createUploadSession", folderName, fileName);
        var body = new JsonObject { ["item"] = new JsonObject { ["@microsoft.graph.conflictBehavior"] = "replace" } };
        string uploadUrl;
        using (var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, sessionUrl) { Content = JsonContent(body) }, folderName, fileName))
            uploadUrl = JsonNode.Parse(await response.Content.ReadAsStringAsync())!["uploadUrl"]!.GetValue<string>();

        // One buffer serves every chunk; each chunk's request is sent and awaited before the next
        // read overwrites it.
        var chunk = new byte[_sp.UploadChunkSize];
        for (long start = 0; start < length;)
        {
            // With UploadChunkSize 5 MB and 12 MB to send, the chunks are 5, 5 and 2 MB; the first
            // carries Content-Range 0-5242879/12582912.
            int count = (int)Math.Min(chunk.Length, length - start);
            await content.ReadExactlyAsync(chunk.AsMemory(0, count));
            // A retry rebuilds the part from the same buffer, count and offset, since SendAsync
            // runs the builder again on each attempt.
            long from = start;
            // The upload URL carries its own permission: no token goes with the chunks.
            using var response = await SendAsync(() =>
            {
                var part = new ByteArrayContent(chunk, 0, count);
                part.Headers.ContentRange = new ContentRangeHeaderValue(from, from + count - 1, length);
                return new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = part };
            }, folderName, fileName, withToken: false);
            start += count;
        }
    }

    /// <summary>
    /// Lets file service exceptions through unchanged, turns path escapes into access denied and
    /// wraps anything else in a FileServiceException that names the operation.
    /// </summary>
    private async Task<T> WrapAsync<T>(string what, string folderName, string? fileName, Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (FileServiceException)
        {
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileServiceAccessDeniedException(folderName, fileName, ex, FileServiceBackend.SharePoint);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error {what}: {fileName ?? folderName}", folderName, fileName, ex, FileServiceBackend.SharePoint);
        }
    }

    // ---- IFileService ----

    public Task<bool> FileExistsAsync(string folderName, string fileName, bool useSharding = true) =>
        WrapAsync("checking file existence", folderName, fileName, async () =>
        {
            // True only for a file; a folder at that path, or no item at all, gives false.
            var item = await GetItemAsync(ResolvePath(folderName, fileName, useSharding), folderName, fileName);
            return item?["file"] != null;
        });

    public bool FileExists(string folderName, string fileName, bool useSharding = true) =>
        FileExistsAsync(folderName, fileName, useSharding).GetAwaiter().GetResult();

    public async Task<byte[]> ReadAllBytesAsync(string folderName, string fileName, bool useSharding = true)
    {
        // Resolved outside the wrapper: a path escaping the folder throws UnauthorizedAccessException.
        string path = ResolvePath(folderName, fileName, useSharding);
        // A missing file surfaces as FileServiceFileNotFoundException from SendAsync and passes
        // through the wrapper unchanged.
        return await WrapAsync("reading file", folderName, fileName, async () =>
        {
            string url = await ItemUrlAsync(path, "content", folderName, fileName);
            using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), folderName, fileName);
            return await response.Content.ReadAsByteArrayAsync();
        });
    }

    public byte[] ReadAllBytes(string folderName, string fileName, bool useSharding = true) =>
        ReadAllBytesAsync(folderName, fileName, useSharding).GetAwaiter().GetResult();

    /// <summary>
    /// The array is wrapped in a seekable stream, so UploadAsync reads it directly without another
    /// copy.
    /// </summary>
    public Task<string> WriteAllBytesAsync(string folderName, string fileName, byte[] content, bool useSharding = true) =>
        WriteStreamAsync(folderName, fileName, new MemoryStream(content), useSharding);

    public string WriteAllBytes(string folderName, string fileName, byte[] content, bool useSharding = true) =>
        WriteAllBytesAsync(folderName, fileName, content, useSharding).GetAwaiter().GetResult();

    /// <summary>
    /// Here ResolvePath runs inside the wrapper, so an escaping path becomes
    /// FileServiceAccessDeniedException; the result is the given file name, not the drive path.
    /// </summary>
    public Task<string> WriteStreamAsync(string folderName, string fileName, Stream content, bool useSharding = true) =>
        WrapAsync("writing file", folderName, fileName, async () =>
        {
            await UploadAsync(ResolvePath(folderName, fileName, useSharding), content, folderName, fileName);
            return fileName;
        });

    public async Task<bool> DeleteFileAsync(string folderName, string fileName, bool useSharding = true)
    {
        // A 404 is let through so that deleting a file that is not there returns false instead of
        // throwing.
        string path = ResolvePath(folderName, fileName, useSharding);
        return await WrapAsync("deleting file", folderName, fileName, async () =>
        {
            string url = await ItemUrlAsync(path, null, folderName, fileName);
            using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, url), folderName, fileName, notFoundOk: true);
            return response.StatusCode != HttpStatusCode.NotFound;
        });
    }

    public bool DeleteFile(string folderName, string fileName, bool useSharding = true) =>
        DeleteFileAsync(folderName, fileName, useSharding).GetAwaiter().GetResult();

    /// <summary>
    /// Downloads the source and uploads it to the destination; checks as on local files.
    /// </summary>
    public Task CopyFileAsync(string sourceFolderName, string sourceFileName, string destFolderName, string destFileName, bool useSharding = true, bool overwrite = false) =>
        WrapAsync("copying file", destFolderName, destFileName, async () =>
        {
            // The destination is resolved first so a bad destination fails before any download;
            // the source is then read into memory in full.
            string destPath = ResolvePath(destFolderName, destFileName, useSharding);
            byte[] bytes = await ReadAllBytesAsync(sourceFolderName, sourceFileName, useSharding);
            // The existence check runs after the download, and the upload replaces, so with
            // overwrite set any existing destination is overwritten.
            if (!overwrite && await FileExistsAsync(destFolderName, destFileName, useSharding))
                throw new FileServiceFileExistsException(destFolderName, destFileName, FileServiceBackend.SharePoint);
            await UploadAsync(destPath, new MemoryStream(bytes), destFolderName, destFileName);
            return true;
        });

    /// <summary>
    /// Moves the item on the server (PATCH of its parent and name), creating the target folder.
    /// </summary>
    public Task MoveFileAsync(string sourceFolderName, string sourceFileName, string destFolderName, string destFileName, bool useSharding = true, bool overwrite = false) =>
        WrapAsync("moving file", destFolderName, destFileName, async () =>
        {
            string sourcePath = ResolvePath(sourceFolderName, sourceFileName, useSharding);
            string destPath = ResolvePath(destFolderName, destFileName, useSharding);
            var source = await GetItemAsync(sourcePath, sourceFolderName, sourceFileName);
            // A missing source, or a folder at that path, counts as file not found.
            if (source?["file"] == null)
                throw new FileServiceFileNotFoundException(sourceFolderName, sourceFileName, FileServiceBackend.SharePoint);
            if (await FileExistsAsync(destFolderName, destFileName, useSharding))
            {
                if (!overwrite)
                    throw new FileServiceFileExistsException(destFolderName, destFileName, FileServiceBackend.SharePoint);
                // With overwrite set, an existing destination is deleted before the move.
                await DeleteFileAsync(destFolderName, destFileName, useSharding);
            }
            int slash = destPath.LastIndexOf('/');
            // The destination's parent folder is created if needed; its id is what the PATCH names
            // as the new parent.
            string parentId = await EnsureFolderAsync(slash < 0 ? "" : destPath[..slash], destFolderName);
            // The item is addressed by its id, so the request does not depend on the source path.
            string url = $"{await DriveUrlAsync(destFolderName, destFileName)}/items/{source["id"]!.GetValue<string>()}";
            var body = new JsonObject { ["parentReference"] = new JsonObject { ["id"] = parentId }, ["name"] = destFileName };
            using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Patch, url) { Content = JsonContent(body) }, destFolderName, destFileName);
            return true;
        });

    /// <summary>
    /// The whole file is read into memory first; the stream does not read from the server.
    /// </summary>
    public async Task<Stream> OpenReadAsync(string folderName, string fileName, bool useSharding = true) =>
        new MemoryStream(await ReadAllBytesAsync(folderName, fileName, useSharding));

    /// <summary>
    /// As on local files: an empty or missing upload, or any failure, gives null.
    /// </summary>
    public async Task<string?> UploadFileAsync(string folderName, string fileName, IFormFile? file, bool useSharding = true)
    {
        if (file == null || file.Length == 0)
            return null;
        try
        {
            await using var stream = file.OpenReadStream();
            return await WriteStreamAsync(folderName, fileName, stream, useSharding);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<FileDownloadResult> DownloadFileAsync(string folderName, string fileName, bool useSharding = true)
    {
        try
        {
            // File info is read first, so a missing file is reported as not found before any
            // download; its metadata supplies the content type, size and date.
            var info = await GetFileInfoAsync(folderName, fileName, useSharding)
                ?? throw new FileServiceFileNotFoundException(folderName, fileName, FileServiceBackend.SharePoint);
            return new FileDownloadResult
            {
                Stream = await OpenReadAsync(folderName, fileName, useSharding),
                ContentType = info.ContentType ?? "application/octet-stream",
                FileName = fileName,
                Size = info.Size,
                LastModified = info.LastModifiedDate,
                Success = true
            };
        }
        catch (FileServiceFileNotFoundException)
        {
            // Not found gives an empty stream and Success false instead of an exception.
            return new FileDownloadResult { Stream = Stream.Null, FileName = fileName, Success = false, ErrorMessage = $"File not found: {fileName}" };
        }
        catch (Exception ex)
        {
            // Any other failure gives a plain-text error.txt holding the message and stack trace,
            // with Success false.
            return new FileDownloadResult
            {
                Stream = new MemoryStream(Encoding.UTF8.GetBytes($"Error: {ex.Message}\r\n{ex.StackTrace}")),
                ContentType = "text/plain",
                FileName = "error.txt",
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    public async Task<bool> DirectoryExistsAsync(string folderName, string? subFolder = null)
    {
        // Resolved outside the wrapper, so an escaping sub-folder throws
        // UnauthorizedAccessException itself, not a file service exception.
        string path = ResolveFolderPath(folderName, subFolder);
        return await WrapAsync("checking directory", folderName, null, async () =>
            (await GetItemAsync(path, folderName, null))?["folder"] != null);
    }

    public bool DirectoryExists(string folderName, string? subFolder = null) =>
        DirectoryExistsAsync(folderName, subFolder).GetAwaiter().GetResult();

    public Task<bool> CreateDirectoryAsync(string folderName, string? subFolder = null) =>
        WrapAsync("creating directory", folderName, null, async () =>
        {
            await EnsureFolderAsync(ResolveFolderPath(folderName, subFolder), folderName);
            return true;
        });

    public bool CreateDirectory(string folderName, string? subFolder = null) =>
        CreateDirectoryAsync(folderName, subFolder).GetAwaiter().GetResult();

    public Task<bool> DeleteDirectoryAsync(string folderName, string? subFolder = null, bool recursive = false) =>
        WrapAsync("deleting directory", folderName, null, async () =>
        {
            string path = ResolveFolderPath(folderName, subFolder);
            var item = await GetItemAsync(path, folderName, null);
            // A missing folder, or a file at that path, gives false rather than an error.
            if (item?["folder"] == null)
                return false;
            // A non-recursive delete refuses a folder whose childCount is above zero; a recursive
            // one is a single DELETE of the folder.
            if (!recursive && item["folder"]!["childCount"]?.GetValue<int>() > 0)
                throw new FileServiceException($"Directory is not empty: {folderName}", folderName, null, FileServiceBackend.SharePoint);
            string url = await ItemUrlAsync(path, null, folderName, null);
            using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, url), folderName, null);
            return true;
        });

    public bool DeleteDirectory(string folderName, string? subFolder = null, bool recursive = false) =>
        DeleteDirectoryAsync(folderName, subFolder, recursive).GetAwaiter().GetResult();

    /// <summary>
    /// Names only, so with recursive set the same name found in different sub-folders appears more
    /// than once.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetFilesAsync(string folderName, string? subFolder = null, string searchPattern = "*", bool recursive = false) =>
        (await GetFilesWithInfoAsync(folderName, subFolder, searchPattern, recursive)).Select(x => x.Name).ToArray();

    public Task<IReadOnlyList<FileItemInfo>> GetFilesWithInfoAsync(string folderName, string? subFolder = null, string searchPattern = "*", bool recursive = false) =>
        WrapAsync("listing files in", folderName, null, async () =>
        {
            var result = new List<FileItemInfo>();
            // Breadth-first walk from the resolved folder; sub-folders are queued only when
            // recursive is set.
            var folders = new Queue<string>([ResolveFolderPath(folderName, subFolder)]);
            while (folders.Count > 0)
            {
                string path = folders.Dequeue();
                foreach (var item in await GetChildrenAsync(path, folderName))
                {
                    string name = item["name"]!.GetValue<string>();
                    // Folders are never matched against the pattern; files are matched by name
                    // with simple wildcards, * and ?, ignoring case, so '*.pdf' keeps 'A.PDF' and
                    // skips 'a.txt'.
                    if (item["folder"] != null && recursive)
                        folders.Enqueue(path + "/" + name);
                    else if (item["file"] != null && FileSystemName.MatchesSimpleExpression(searchPattern, name))
                        result.Add(ToInfo(item));
                }
            }
            return (IReadOnlyList<FileItemInfo>)result;
        });

    /// <summary>
    /// Lists only the immediate sub-folder names; a missing folder gives an empty list.
    /// </summary>
    public Task<IReadOnlyList<string>> GetDirectoriesAsync(string folderName, string? subFolder = null) =>
        WrapAsync("listing directories in", folderName, null, async () =>
            (IReadOnlyList<string>)(await GetChildrenAsync(ResolveFolderPath(folderName, subFolder), folderName))
                .Where(x => x["folder"] != null).Select(x => x["name"]!.GetValue<string>()).ToArray());

    /// <summary>
    /// At most maxDegreeOfParallelism at once; one failing item does not stop the others.
    /// </summary>
    private static async Task<IReadOnlyList<BatchOperationResult>> RunBatchAsync<T>(IEnumerable<T> items, int maxDegreeOfParallelism,
        Func<T, (string folderName, string fileName)> names, Func<T, Task<bool>> action)
    {
        // The bag gives results in completion order, which need not be the input order; match them
        // by FolderName and FileName.
        var results = new ConcurrentBag<BatchOperationResult>();
        var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
        // Every item's task is started at once and waits on the semaphore, so the whole enumerable
        // is read up front.
        await Task.WhenAll(items.Select(async item =>
        {
            var (folderName, fileName) = names(item);
            await semaphore.WaitAsync();
            try
            {
                results.Add(new BatchOperationResult { FolderName = folderName, FileName = fileName, Success = await action(item) });
            }
            catch (Exception ex)
            {
                // A failure is recorded with its exception instead of stopping the other items.
                results.Add(new BatchOperationResult { FolderName = folderName, FileName = fileName, Success = false, ErrorMessage = ex.Message, Exception = ex });
            }
            finally
            {
                semaphore.Release();
            }
        }));
        return results.ToArray();
    }

    /// <summary>
    /// Each write returns true or throws, so for writes Success false always carries an exception.
    /// </summary>
    public Task<IReadOnlyList<BatchOperationResult>> WriteAllFilesBatchedAsync(IEnumerable<(string folderName, string fileName, byte[] content)> files, bool useSharding = true, int maxDegreeOfParallelism = 4) =>
        RunBatchAsync(files, maxDegreeOfParallelism, f => (f.folderName, f.fileName),
            async f => { await WriteAllBytesAsync(f.folderName, f.fileName, f.content, useSharding); return true; });

    /// <summary>
    /// For deletes, Success false without an exception means the file was not there.
    /// </summary>
    public Task<IReadOnlyList<BatchOperationResult>> DeleteFilesBatchedAsync(IEnumerable<(string folderName, string fileName)> files, bool useSharding = true, int maxDegreeOfParallelism = 4) =>
        RunBatchAsync(files, maxDegreeOfParallelism, f => (f.folderName, f.fileName),
            f => DeleteFileAsync(f.folderName, f.fileName, useSharding));

    public Task<FileItemInfo?> GetFileInfoAsync(string folderName, string fileName, bool useSharding = true) =>
        WrapAsync("getting file info", folderName, fileName, async () =>
        {
            var item = await GetItemAsync(ResolvePath(folderName, fileName, useSharding), folderName, fileName);
            // Null for a missing item or for a folder at that path.
            return item?["file"] == null ? null : ToInfo(item);
        });
}
