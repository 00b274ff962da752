/*
 * Declares the file operations that document jobs use, each addressed by a folder name plus a file
 * name or a sub-folder. File methods take useSharding, which places the file in a sub-folder
 * chosen from its name by GetShardFolderName rather than directly in the folder; directory methods
 * take an explicit sub-folder instead. Most operations come as an async and a blocking pair.
 * Batched writes and deletes report a result per item, so callers can see which items failed.
 */
using Microsoft.AspNetCore.Http;

namespace Fast.Shared.Logic.FileService;

/// <summary>
/// File storage that every document job uses: files live in named folders, optionally in a shard
/// sub-folder chosen from the file name. Implemented by FileService (the facade),
/// LocalFileService and SharePointFileService.
/// </summary>
public interface IFileService
{
    Task<bool> FileExistsAsync(string folderName, string fileName, bool useSharding = true);
    bool FileExists(string folderName, string fileName, bool useSharding = true);
    Task<byte[]> ReadAllBytesAsync(string folderName, string fileName, bool useSharding = true);
    byte[] ReadAllBytes(string folderName, string fileName, bool useSharding = true);
    /// <summary>
    /// The returned string is what callers keep to find the file; the SharePoint implementation
    /// returns the file name it was given, not the resolved path.
    /// </summary>
    Task<string> WriteAllBytesAsync(string folderName, string fileName, byte[] content, bool useSharding = true);
    string WriteAllBytes(string folderName, string fileName, byte[] content, bool useSharding = true);
    Task<bool> DeleteFileAsync(string folderName, string fileName, bool useSharding = true);
    bool DeleteFile(string folderName, string fileName, bool useSharding = true);
    Task CopyFileAsync(string sourceFolderName, string sourceFileName, string destFolderName, string destFileName, bool useSharding = true, bool overwrite = false);
    Task MoveFileAsync(string sourceFolderName, string sourceFileName, string destFolderName, string destFileName, bool useSharding = true, bool overwrite = false);
    Task<Stream> OpenReadAsync(string folderName, string fileName, bool useSharding = true);
    Task<string> WriteStreamAsync(string folderName, string fileName, Stream content, bool useSharding = true);
    /// <summary>
    /// Nullable result: the SharePoint implementation answers null rather than throwing for a
    /// missing or empty upload or a failed write.
    /// </summary>
    Task<string?> UploadFileAsync(string folderName, string fileName, IFormFile? file, bool useSharding = true);
    Task<FileDownloadResult> DownloadFileAsync(string folderName, string fileName, bool useSharding = true);
    Task<bool> DirectoryExistsAsync(string folderName, string? subFolder = null);
    bool DirectoryExists(string folderName, string? subFolder = null);
    Task<bool> CreateDirectoryAsync(string folderName, string? subFolder = null);
    bool CreateDirectory(string folderName, string? subFolder = null);
    Task<bool> DeleteDirectoryAsync(string folderName, string? subFolder = null, bool recursive = false);
    bool DeleteDirectory(string folderName, string? subFolder = null, bool recursive = false);
    /// <summary>
    /// searchPattern is a simple wildcard such as *.pdf; recursive also descends into sub-folders.
    /// </summary>
    Task<IReadOnlyList<string>> GetFilesAsync(string folderName, string? subFolder = null, string searchPattern = "*", bool recursive = false);
    Task<IReadOnlyList<FileItemInfo>> GetFilesWithInfoAsync(string folderName, string? subFolder = null, string searchPattern = "*", bool recursive = false);
    Task<IReadOnlyList<string>> GetDirectoriesAsync(string folderName, string? subFolder = null);
    /// <summary>
    /// Up to maxDegreeOfParallelism items run at once.
    /// </summary>
    Task<IReadOnlyList<BatchOperationResult>> WriteAllFilesBatchedAsync(IEnumerable<(string folderName, string fileName, byte[] content)> files, bool useSharding = true, int maxDegreeOfParallelism = 4);
    Task<IReadOnlyList<BatchOperationResult>> DeleteFilesBatchedAsync(IEnumerable<(string folderName, string fileName)> files, bool useSharding = true, int maxDegreeOfParallelism = 4);
    Task<FileItemInfo?> GetFileInfoAsync(string folderName, string fileName, bool useSharding = true);
    string GetShardFolderName(string fileName);
    /// <summary>
    /// Gives the full location a file name maps to after sharding; the SharePoint form also rejects
    /// a path that leaves the folder.
    /// </summary>
    string ResolvePath(string folderName, string fileName, bool useSharding = true);
}
