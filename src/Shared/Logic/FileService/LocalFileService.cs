/*
 * Stores and reads files on the local disk, one logical folder name at a time. A folder name
 * becomes a directory through the configured folder mappings or under the content root, and an
 * optional shard subfolder chosen by the sharding strategy sits between that directory and the
 * file name. Every file path is passed through EnsureInsideFolder, so a name that climbs out of
 * its folder raises UnauthorizedAccessException. Reads only resolve paths, while writes, copies
 * and moves first create the folder and its shard subdirectory. Most failures surface as
 * FileServiceException or FileServiceAccessDeniedException carrying the folder, the file name and
 * the Local backend, and most async members just wrap their synchronous versions.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace Fast.Shared.Logic.FileService;

public class LocalFileService: IFileService
{
    /// <summary>
    /// Supplies LocalFolderMappings and ContentRootPath, the two sources ResolveFolderPath uses to
    /// turn a folder name into a directory.
    /// </summary>
    private readonly FileServiceConfig _config;
    /// <summary>
    /// Decides the shard subfolder for a file name; an empty answer means the file sits directly in
    /// its folder.
    /// </summary>
    private readonly IShardingStrategy _shardingStrategy;
    
    public LocalFileService(FileServiceConfig config, IShardingStrategy? shardingStrategy = null)
    {
        // A null config fails here at construction rather than on the first path resolution.
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // Without a strategy, DefaultShardingStrategy is used, so sharding is active unless the
        // caller passes another strategy such as NoShardingStrategy.
        _shardingStrategy = shardingStrategy ?? new DefaultShardingStrategy();
    }
    
    /// <summary>
    /// Returns only the strategy's shard name, with no folder and no directory creation.
    /// </summary>
    public string GetShardFolderName(string fileName)
    {
        return _shardingStrategy.GetShardFolderName(fileName);
    }
    
    /// <summary>
    /// Builds the path for an existing or expected file without creating anything. For a GUID name
    /// such as "3F2A….pdf" under folder "Docs", the default strategy gives "3f", so the path is
    /// &lt;Docs dir&gt;/3f/&lt;name&gt;; with useSharding false or an empty shard name it is
    /// &lt;Docs dir&gt;/&lt;name&gt;. Both results always pass through EnsureInsideFolder.
    /// </summary>
    public string ResolvePath(string folderName, string fileName, bool useSharding = true)
    {
        string basePath = ResolveFolderPath(folderName);
        
        if (useSharding)
        {
            var shardFolder = _shardingStrategy.GetShardFolderName(fileName);
            // Names that match no sharding rule give an empty shard and fall through to the flat
            // path below.
            if (!string.IsNullOrEmpty(shardFolder))
            {
                return EnsureInsideFolder(basePath, Path.Combine(basePath, shardFolder, fileName));
            }
        }
        
        return EnsureInsideFolder(basePath, Path.Combine(basePath, fileName));
    }

    /// <summary>
    /// Throws unless the normalized path is the base folder itself or lies below it, and returns
    /// the path as given, not the normalized form. With base "/data/docs" and path
    /// "/data/docs/../x.txt", the full path is "/data/x.txt", which lacks the prefix "/data/docs/",
    /// so it throws.
    /// </summary>
    private static string EnsureInsideFolder(string basePath, string path)
    {
        // An empty base falls back to ".", so it is measured against the process's current
        // directory.
        string fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
        string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
        // The trailing separator makes the prefix test match whole folder names, so
        // "/data/docs2/a" does not count as inside "/data/docs".
        string prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
        // The comparison is ordinal, so the check is case-sensitive even on a file system that is
        // not.
        if (!string.Equals(fullPath, fullBase, StringComparison.Ordinal) &&
            !fullPath.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException($"Path is outside of the folder: {path}");
        }
        return path;
    }

    /// <summary>
    /// A folder name found in LocalFolderMappings maps to that configured directory, and any other
    /// name is combined with ContentRootPath. The optional subFolder is appended and must stay
    /// inside the folder.
    /// </summary>
    private string ResolveFolderPath(string folderName, string? subFolder = null)
    {
        string absolutePath;
        if (_config.LocalFolderMappings.TryGetValue(folderName, out var mappedPath))
        {
            absolutePath = mappedPath;
        }
        else
        {
            absolutePath = Path.Combine(_config.ContentRootPath, folderName);
        }

        if (!string.IsNullOrEmpty(subFolder))
        {
            // A subFolder such as "../other" makes this throw UnauthorizedAccessException. The
            // caller decides whether it is wrapped.
            absolutePath = EnsureInsideFolder(absolutePath, Path.Combine(absolutePath, subFolder));
        }

        return absolutePath;
    }
    
    /// <summary>
    /// Completes synchronously on the calling thread; Task.FromResult only wraps FileExists'
    /// answer.
    /// </summary>
    public async Task<bool> FileExistsAsync(string folderName, string fileName, bool useSharding = true)
    {
        return await Task.FromResult(FileExists(folderName, fileName, useSharding));
    }

    public bool FileExists(string folderName, string fileName, bool useSharding = true)
    {
        try
        {
            // Resolution happens inside the try, so here even a name that escapes its folder
            // surfaces as FileServiceException rather than UnauthorizedAccessException.
            string filePath = ResolvePath(folderName, fileName, useSharding);
            return File.Exists(filePath);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error checking file existence: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
    
    public async Task<byte[]> ReadAllBytesAsync(string folderName, string fileName, bool useSharding = true)
    {
        // Resolved before the try, so a name that leaves its folder throws a bare
        // UnauthorizedAccessException instead of the access-denied wrapper below.
        string filePath = ResolvePath(folderName, fileName, useSharding);
        
        try
        {
            // A missing file is reported as FileServiceFileNotFoundException before any read is
            // tried.
            if (!File.Exists(filePath))
                throw new FileServiceFileNotFoundException(folderName, fileName, FileServiceBackend.Local);
            
            return await File.ReadAllBytesAsync(filePath);
        }
        catch (FileServiceException)
        {
            // Exceptions that are already the service's own type pass unchanged, so the general
            // catch below does not wrap them a second time.
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Permission failures from the file system are reported as access denied, with the
            // folder and file names attached.
            throw new FileServiceAccessDeniedException(folderName, fileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error reading file: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Same flow as ReadAllBytesAsync but blocking. Both load the whole file into memory.
    /// </summary>
    public byte[] ReadAllBytes(string folderName, string fileName, bool useSharding = true)
    {
        string filePath = ResolvePath(folderName, fileName, useSharding);
        
        try
        {
            if (!File.Exists(filePath))
                throw new FileServiceFileNotFoundException(folderName, fileName, FileServiceBackend.Local);
            
            return File.ReadAllBytes(filePath);
        }
        catch (FileServiceException)
        {
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileServiceAccessDeniedException(folderName, fileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error reading file: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Creates the folder and, when sharding yields a name, its shard subdirectory, then writes
    /// content to the resulting path, replacing any existing file. It returns the plain fileName,
    /// not the sharded path, so later calls must pass the same useSharding value to find the file
    /// again.
    /// </summary>
    public async Task<string> WriteAllBytesAsync(string folderName, string fileName, byte[] content, bool useSharding = true)
    {
        string basePath = ResolveFolderPath(folderName);
        
        try
        {
            // Creating a directory that already exists does nothing, so repeated writes to one
            // folder need no check first.
            Directory.CreateDirectory(basePath);
            
            string filePath;
            if (useSharding)
            {
                // The extension method both computes the shard name and creates <basePath>/<shard>
                // on disk. An empty name means no subdirectory and a flat path.
                var shardFolder = _shardingStrategy.CreateShardedSubdirectory(basePath, fileName);
                filePath = string.IsNullOrEmpty(shardFolder) 
                    ? Path.Combine(basePath, fileName) 
                    : Path.Combine(basePath, shardFolder, fileName);
            }
            else
            {
                filePath = Path.Combine(basePath, fileName);
            }

            // The path check runs after the shard directory has been created, so a rejected name
            // can still leave an empty shard directory behind.
            filePath = EnsureInsideFolder(basePath, filePath);
            await File.WriteAllBytesAsync(filePath, content);
            return fileName;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Covers file-system permission errors and also a name rejected by EnsureInsideFolder,
            // since that check sits inside the try.
            throw new FileServiceAccessDeniedException(folderName, fileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error writing file: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Blocking twin of WriteAllBytesAsync, with the same path rules and return value.
    /// </summary>
    public string WriteAllBytes(string folderName, string fileName, byte[] content, bool useSharding = true)
    {
        string basePath = ResolveFolderPath(folderName);
        
        try
        {
            Directory.CreateDirectory(basePath);
            
            string filePath;
            if (useSharding)
            {
                var shardFolder = _shardingStrategy.CreateShardedSubdirectory(basePath, fileName);
                filePath = string.IsNullOrEmpty(shardFolder) 
                    ? Path.Combine(basePath, fileName) 
                    : Path.Combine(basePath, shardFolder, fileName);
            }
            else
            {
                filePath = Path.Combine(basePath, fileName);
            }

            filePath = EnsureInsideFolder(basePath, filePath);
            File.WriteAllBytes(filePath, content);
            return fileName;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileServiceAccessDeniedException(folderName, fileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error writing file: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Completes synchronously; DeleteFile does all the work.
    /// </summary>
    public async Task<bool> DeleteFileAsync(string folderName, string fileName, bool useSharding = true)
    {
        return await Task.FromResult(DeleteFile(folderName, fileName, useSharding));
    }

    /// <summary>
    /// Returns false when no file exists at the resolved path and true once it is deleted, so a
    /// missing file is not an error.
    /// </summary>
    public bool DeleteFile(string folderName, string fileName, bool useSharding = true)
    {
        // Outside the try, so an escaping name throws plain UnauthorizedAccessException rather
        // than the access-denied wrapper.
        string filePath = ResolvePath(folderName, fileName, useSharding);
        
        try
        {
            if (!File.Exists(filePath))
                return false;
            
            File.Delete(filePath);
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileServiceAccessDeniedException(folderName, fileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error deleting file: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Copies between folders, resolving both sides with the same useSharding flag. The destination
    /// folder and its shard subdirectory are created before the source is checked, so a failed call
    /// may leave them in place. Without overwrite, an existing destination raises
    /// FileServiceFileExistsException.
    /// </summary>
    public async Task CopyFileAsync(
        string sourceFolderName, 
        string sourceFileName, 
        string destFolderName, 
        string destFileName,
        bool useSharding = true,
        bool overwrite = false)
    {
        try
        {
            // Resolve source path
            string sourcePath = ResolvePath(sourceFolderName, sourceFileName, useSharding);
            
            // Resolve destination path
            string destBasePath = ResolveFolderPath(destFolderName);
            Directory.CreateDirectory(destBasePath);
            
            string destPath;
            if (useSharding)
            {
                var shardFolder = _shardingStrategy.CreateShardedSubdirectory(destBasePath, destFileName);
                destPath = string.IsNullOrEmpty(shardFolder) 
                    ? Path.Combine(destBasePath, destFileName) 
                    : Path.Combine(destBasePath, shardFolder, destFileName);
            }
            else
            {
                destPath = Path.Combine(destBasePath, destFileName);
            }

            // Runs before any file is touched, so a destination name cannot lead out of its
            // folder.
            destPath = EnsureInsideFolder(destBasePath, destPath);

            // Validate
            if (!File.Exists(sourcePath))
                throw new FileServiceFileNotFoundException(sourceFolderName, sourceFileName, FileServiceBackend.Local);

            // Checked here so the conflict is reported as the service's own exception instead of
            // the IOException that File.Copy throws when overwrite is false.
            if (!overwrite && File.Exists(destPath))
                throw new FileServiceFileExistsException(destFolderName, destFileName, FileServiceBackend.Local);
            
            // Copy file (run in background)
            await Task.Run(() => File.Copy(sourcePath, destPath, overwrite));
        }
        catch (FileServiceException)
        {
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Every access error in this method is reported under the destination folder and file
            // names.
            throw new FileServiceAccessDeniedException(destFolderName, destFileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error copying file from {sourceFileName} to {destFileName}", 
                destFolderName, destFileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Same resolution, directory creation and checks as CopyFileAsync, but File.Move removes the
    /// source once it succeeds.
    /// </summary>
    public async Task MoveFileAsync(
        string sourceFolderName, 
        string sourceFileName, 
        string destFolderName, 
        string destFileName,
        bool useSharding = true,
        bool overwrite = false)
    {
        try
        {
            // Resolve source path
            string sourcePath = ResolvePath(sourceFolderName, sourceFileName, useSharding);
            
            // Resolve destination path
            string destBasePath = ResolveFolderPath(destFolderName);
            Directory.CreateDirectory(destBasePath);
            
            string destPath;
            if (useSharding)
            {
                var shardFolder = _shardingStrategy.CreateShardedSubdirectory(destBasePath, destFileName);
                destPath = string.IsNullOrEmpty(shardFolder) 
                    ? Path.Combine(destBasePath, destFileName) 
                    : Path.Combine(destBasePath, shardFolder, destFileName);
            }
            else
            {
                destPath = Path.Combine(destBasePath, destFileName);
            }

            destPath = EnsureInsideFolder(destBasePath, destPath);

            // Validate
            if (!File.Exists(sourcePath))
                throw new FileServiceFileNotFoundException(sourceFolderName, sourceFileName, FileServiceBackend.Local);

            // File.Move with overwrite false would also fail on an existing target. Checking first
            // gives the service's file-exists exception instead.
            if (!overwrite && File.Exists(destPath))
                throw new FileServiceFileExistsException(destFolderName, destFileName, FileServiceBackend.Local);
            
            // Move file (run in background)
            await Task.Run(() => File.Move(sourcePath, destPath, overwrite));
        }
        catch (FileServiceException)
        {
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileServiceAccessDeniedException(destFolderName, destFileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error moving file from {sourceFileName} to {destFileName}", 
                destFolderName, destFileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Opens the file for reading and hands the stream to the caller, who owns and must dispose it.
    /// The open itself is synchronous; Task.FromResult only wraps it.
    /// </summary>
    public async Task<Stream> OpenReadAsync(string folderName, string fileName, bool useSharding = true)
    {
        string filePath = ResolvePath(folderName, fileName, useSharding);
        
        try
        {
            if (!File.Exists(filePath))
                throw new FileServiceFileNotFoundException(folderName, fileName, FileServiceBackend.Local);
            
            return await Task.FromResult(File.OpenRead(filePath));
        }
        catch (FileServiceException)
        {
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileServiceAccessDeniedException(folderName, fileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error opening file: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Writes the stream into the sharded path, replacing any existing file, and returns the plain
    /// fileName. FileShare.None keeps others from opening the target while the copy runs.
    /// </summary>
    public async Task<string> WriteStreamAsync(string folderName, string fileName, Stream content, bool useSharding = true)
    {
        string basePath = ResolveFolderPath(folderName);
        
        try
        {
            Directory.CreateDirectory(basePath);
            
            string filePath;
            if (useSharding)
            {
                var shardFolder = _shardingStrategy.CreateShardedSubdirectory(basePath, fileName);
                filePath = string.IsNullOrEmpty(shardFolder) 
                    ? Path.Combine(basePath, fileName) 
                    : Path.Combine(basePath, shardFolder, fileName);
            }
            else
            {
                filePath = Path.Combine(basePath, fileName);
            }

            filePath = EnsureInsideFolder(basePath, filePath);
            // FileMode.Create truncates an existing file; await using flushes and closes it before
            // the name is returned.
            await using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Copies from the stream's current position to its end, so a caller that has
                // already read from it must rewind first.
                await content.CopyToAsync(fileStream);
            }

            return fileName;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileServiceAccessDeniedException(folderName, fileName, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error writing file: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Returns null without touching disk when there is no file or it is empty, and also when any
    /// later step fails, since every exception is swallowed. On success it returns the plain
    /// fileName.
    /// </summary>
    public async Task<string?> UploadFileAsync(string folderName, string fileName, IFormFile? file, bool useSharding = true)
    {
        if (file == null || file.Length == 0)
            return null;

        try
        {
            string basePath = ResolveFolderPath(folderName);
            Directory.CreateDirectory(basePath);
            
            string filePath;
            if (useSharding)
            {
                var shardFolder = _shardingStrategy.CreateShardedSubdirectory(basePath, fileName);
                filePath = string.IsNullOrEmpty(shardFolder) 
                    ? Path.Combine(basePath, fileName) 
                    : Path.Combine(basePath, shardFolder, fileName);
            }
            else
            {
                filePath = Path.Combine(basePath, fileName);
            }

            filePath = EnsureInsideFolder(basePath, filePath);
            // FileMode.Create replaces an existing file at this path.
            await using (var fileStream = new FileStream(filePath, FileMode.Create))
            {
                await file.CopyToAsync(fileStream);
            }

            return fileName;
        }
        catch (Exception)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Turns OpenReadAsync into a result object; on success it carries the open stream, which the
    /// caller owns, along with size and last write time.
    /// </summary>
    public async Task<FileDownloadResult> DownloadFileAsync(string folderName, string fileName, bool useSharding = true)
    {
        try
        {
            var stream = await OpenReadAsync(folderName, fileName, useSharding);
            // The path is resolved a second time only to read size and timestamps; the stream is
            // already open at this point.
            string filePath = ResolvePath(folderName, fileName, useSharding);
            var fileInfo = new FileInfo(filePath);

            return new FileDownloadResult
            {
                Stream = stream,
                ContentType = "application/octet-stream",
                FileName = fileName,
                Size = fileInfo.Length,
                LastModified = fileInfo.LastWriteTimeUtc,
                Success = true
            };
        }
        catch (FileServiceFileNotFoundException)
        {
            // A missing file yields Success false with Stream.Null, so callers still receive a
            // non-null stream.
            return new FileDownloadResult
            {
                Stream = Stream.Null,
                FileName = fileName,
                Success = false,
                ErrorMessage = $"File not found: {fileName}"
            };
        }
        catch (Exception ex)
        {
            return new FileDownloadResult
            {
                Stream = new MemoryStream(GetExceptionBytes(ex)),
                ContentType = "text/plain",
                FileName = "error.txt",
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
    
    private static byte[] GetExceptionBytes(Exception ex)
    {
        string errorMessage = $"Error: {ex.Message}\r\n{ex.StackTrace}";
        return System.Text.Encoding.UTF8.GetBytes(errorMessage);
    }
    
    public async Task<bool> DirectoryExistsAsync(string folderName, string? subFolder = null)
    {
        return await Task.FromResult(DirectoryExists(folderName, subFolder));
    }

    /// <summary>
    /// Not wrapped in FileServiceException, so a subFolder that escapes the folder throws
    /// UnauthorizedAccessException straight to the caller.
    /// </summary>
    public bool DirectoryExists(string folderName, string? subFolder = null)
    {
        string dirPath = ResolveFolderPath(folderName, subFolder);
        return Directory.Exists(dirPath);
    }
    
    public async Task<bool> CreateDirectoryAsync(string folderName, string? subFolder = null)
    {
        return await Task.FromResult(CreateDirectory(folderName, subFolder));
    }

    /// <summary>
    /// Returns true whether the directory was created or already existed; any failure, including an
    /// escaping subFolder, becomes FileServiceException.
    /// </summary>
    public bool CreateDirectory(string folderName, string? subFolder = null)
    {
        try
        {
            string dirPath = ResolveFolderPath(folderName, subFolder);
            
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);
            
            return true;
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error creating directory: {folderName}", 
                folderName, null, ex, FileServiceBackend.Local);
        }
    }
    
    public async Task<bool> DeleteDirectoryAsync(string folderName, string? subFolder = null, bool recursive = false)
    {
        return await Task.FromResult(DeleteDirectory(folderName, subFolder, recursive));
    }

    /// <summary>
    /// With subFolder null, the mapped folder itself is the target. Returns false if it does not
    /// exist, and without recursive a non-empty directory raises FileServiceException before
    /// Directory.Delete is tried.
    /// </summary>
    public bool DeleteDirectory(string folderName, string? subFolder = null, bool recursive = false)
    {
        try
        {
            string dirPath = ResolveFolderPath(folderName, subFolder);
            
            if (!Directory.Exists(dirPath))
                return false;

            // Checked up front so a non-empty directory gets the service's own message instead of
            // the IOException that Directory.Delete throws.
            if (!recursive && Directory.EnumerateFileSystemEntries(dirPath).Any())
                throw new FileServiceException($"Directory is not empty: {folderName}", 
                    folderName, null, FileServiceBackend.Local);

            Directory.Delete(dirPath, recursive);
            return true;
        }
        catch (FileServiceException)
        {
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileServiceAccessDeniedException(folderName, null, ex, FileServiceBackend.Local);
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error deleting directory: {folderName}", 
                folderName, null, ex, FileServiceBackend.Local);
        }
    }
    
    public async Task<IReadOnlyList<string>> GetFilesAsync(string folderName, string? subFolder = null, string searchPattern = "*", bool recursive = false)
    {
        return await Task.FromResult(GetFilesInternal(folderName, subFolder, searchPattern, recursive));
    }

    /// <summary>
    /// Returns bare file names, so with recursive true, same-named files in different subfolders
    /// appear as duplicates with no location. A missing directory gives an empty array.
    /// </summary>
    private string[] GetFilesInternal(string folderName, string? subFolder, string searchPattern, bool recursive)
    {
        try
        {
            string dirPath = ResolveFolderPath(folderName, subFolder);
            
            if (!Directory.Exists(dirPath))
                return Array.Empty<string>();

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.GetFiles(dirPath, searchPattern, searchOption)
                .Select(Path.GetFileName)
                .Where(f => f != null)
                .Select(f => f!)
                .ToArray();
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error listing files in: {folderName}", 
                folderName, null, ex, FileServiceBackend.Local);
        }
    }
    
    public async Task<IReadOnlyList<FileItemInfo>> GetFilesWithInfoAsync(string folderName, string? subFolder = null, string searchPattern = "*", bool recursive = false)
    {
        return await Task.FromResult(GetFilesWithInfoInternal(folderName, subFolder, searchPattern, recursive));
    }

    /// <summary>
    /// Unlike GetFilesInternal, each item keeps FullName, the absolute path, so recursive results
    /// stay distinguishable. Both dates are UTC.
    /// </summary>
    private FileItemInfo[] GetFilesWithInfoInternal(string folderName, string? subFolder, string searchPattern, bool recursive)
    {
        try
        {
            string dirPath = ResolveFolderPath(folderName, subFolder);
            
            if (!Directory.Exists(dirPath))
                return Array.Empty<FileItemInfo>();

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var directory = new DirectoryInfo(dirPath);

            return directory.GetFiles(searchPattern, searchOption)
                .Select(fi => new FileItemInfo
                {
                    Name = fi.Name,
                    FullPath = fi.FullName,
                    Size = fi.Length,
                    CreatedDate = fi.CreationTimeUtc,
                    LastModifiedDate = fi.LastWriteTimeUtc
                })
                .ToArray();
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error listing files with info in: {folderName}", 
                folderName, null, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Lists only the names of immediate subdirectories; a missing folder gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetDirectoriesAsync(string folderName, string? subFolder = null)
    {
        try
        {
            string dirPath = ResolveFolderPath(folderName, subFolder);
            
            if (!Directory.Exists(dirPath))
                return Array.Empty<string>();

            return await Task.FromResult(Directory.GetDirectories(dirPath)
                .Select(Path.GetFileName)
                .Where(d => d != null)
                .Select(d => d!)
                .ToArray());
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error listing directories in: {folderName}", 
                folderName, null, ex, FileServiceBackend.Local);
        }
    }
    
    /// <summary>
    /// Runs WriteAllBytesAsync for each entry, with at most maxDegreeOfParallelism writes holding a
    /// slot at once, and records one result per entry instead of throwing. Results come from a
    /// ConcurrentBag, so their order need not match the input.
    /// </summary>
    public async Task<IReadOnlyList<BatchOperationResult>> WriteAllFilesBatchedAsync(
        IEnumerable<(string folderName, string fileName, byte[] content)> files,
        bool useSharding = true,
        int maxDegreeOfParallelism = 4)
    {
        var results = new ConcurrentBag<BatchOperationResult>();
        var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);

        // Select is lazy. Task.WhenAll enumerates it and starts every task, and each task then
        // waits on the semaphore for a slot.
        var tasks = files.Select(async file =>
        {
            await semaphore.WaitAsync();
            try
            {
                await WriteAllBytesAsync(file.folderName, file.fileName, file.content, useSharding);
                results.Add(new BatchOperationResult
                {
                    FolderName = file.folderName,
                    FileName = file.fileName,
                    Success = true
                });
            }
            catch (Exception ex)
            {
                results.Add(new BatchOperationResult
                {
                    FolderName = file.folderName,
                    FileName = file.fileName,
                    Success = false,
                    ErrorMessage = ex.Message,
                    Exception = ex
                });
            }
            finally
            {
                // Released in finally so a failed write still frees its slot; otherwise later
                // entries would wait forever.
                semaphore.Release();
            }
        });

        // Finishes only when every entry has a result; one failure does not cancel the others.
        await Task.WhenAll(tasks);
        return results.ToArray();
    }
    
    /// <summary>
    /// Same throttling and result collection as the batched write. A file that was absent gives
    /// Success false with no ErrorMessage, which tells it apart from a thrown error.
    /// </summary>
    public async Task<IReadOnlyList<BatchOperationResult>> DeleteFilesBatchedAsync(
        IEnumerable<(string folderName, string fileName)> files,
        bool useSharding = true,
        int maxDegreeOfParallelism = 4)
    {
        var results = new ConcurrentBag<BatchOperationResult>();
        var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);

        var tasks = files.Select(async file =>
        {
            await semaphore.WaitAsync();
            try
            {
                bool deleted = await DeleteFileAsync(file.folderName, file.fileName, useSharding);
                results.Add(new BatchOperationResult
                {
                    FolderName = file.folderName,
                    FileName = file.fileName,
                    Success = deleted
                });
            }
            catch (Exception ex)
            {
                results.Add(new BatchOperationResult
                {
                    FolderName = file.folderName,
                    FileName = file.fileName,
                    Success = false,
                    ErrorMessage = ex.Message,
                    Exception = ex
                });
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks);
        return results.ToArray();
    }
    
    /// <summary>
    /// Returns null when the file is absent rather than throwing; other failures, including an
    /// escaping name, become FileServiceException.
    /// </summary>
    public async Task<FileItemInfo?> GetFileInfoAsync(string folderName, string fileName, bool useSharding = true)
    {
        try
        {
            string filePath = ResolvePath(folderName, fileName, useSharding);
            
            if (!File.Exists(filePath))
                return null;
                
            var fileInfo = new FileInfo(filePath);
            
            return await Task.FromResult(new FileItemInfo
            {
                Name = fileInfo.Name,
                FullPath = fileInfo.FullName,
                Size = fileInfo.Length,
                CreatedDate = fileInfo.CreationTimeUtc,
                LastModifiedDate = fileInfo.LastWriteTimeUtc
            });
        }
        catch (Exception ex)
        {
            throw new FileServiceException($"Error getting file info: {fileName}", 
                folderName, fileName, ex, FileServiceBackend.Local);
        }
    }
}
