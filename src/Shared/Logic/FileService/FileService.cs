/*
 * Picks a file-storage backend once, at construction, and forwards every file, directory and batch
 * call to it with the arguments and results unchanged. ProgramShared.UseLocalFiles is read only in
 * the constructor and chooses between the local-disk backend and the SharePoint backend. Both
 * backends are built from the same config. No member catches exceptions, so backend failures reach
 * the caller as thrown. Callers that leave out the sharding flag get sharded paths.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Fast.Shared.Logic.FileService
{
    /// <summary>
    /// Facade that picks a backend once at construction; every member forwards unchanged to it.
    /// </summary>
    public class FileService : IFileService
    {
        /// <summary>
        /// Fixed for the object's lifetime, so changing ProgramShared.UseLocalFiles later does not
        /// affect an instance that already exists.
        /// </summary>
        private readonly IFileService _implementation;
        /// <summary>
        /// Assigned only after the null check; the chosen backend is built from this same
        /// reference.
        /// </summary>
        private readonly FileServiceConfig _config;

        /// <summary>
        /// A null config throws ArgumentNullException before either backend is created. Both
        /// backends get null as their second argument.
        /// </summary>
        public FileService(FileServiceConfig config)
        {
            // Null config is rejected before any backend is built.
            _config = config ?? throw new ArgumentNullException(nameof(config));

            // use local files (debugging locally)
            if (ProgramShared.UseLocalFiles)
                _implementation = new LocalFileService(config, null);
            else
                _implementation = new SharePointFileService(config, null);
        }

        /// <summary>
        /// Sharding defaults to true here, unlike PdfConverter whose calls default to false, so the
        /// same names can resolve to different paths.
        /// </summary>
        public Task<bool> FileExistsAsync(string folderName, string fileName, bool useSharding = true) =>
            _implementation.FileExistsAsync(folderName, fileName, useSharding);

        /// <summary>
        /// The sync and async variants are separate backend calls here; neither one wraps the
        /// other.
        /// </summary>
        public bool FileExists(string folderName, string fileName, bool useSharding = true) =>
            _implementation.FileExists(folderName, fileName, useSharding);

        /// <summary>
        /// Returns whatever the backend gives back; there is no existence check before the read.
        /// </summary>
        public Task<byte[]> ReadAllBytesAsync(string folderName, string fileName, bool useSharding = true) =>
            _implementation.ReadAllBytesAsync(folderName, fileName, useSharding);

        public byte[] ReadAllBytes(string folderName, string fileName, bool useSharding = true) =>
            _implementation.ReadAllBytes(folderName, fileName, useSharding);

        /// <summary>
        /// The returned string comes straight from the backend and is not built or changed here.
        /// </summary>
        public Task<string> WriteAllBytesAsync(string folderName, string fileName, byte[] content, bool useSharding = true) =>
            _implementation.WriteAllBytesAsync(folderName, fileName, content, useSharding);

        public string WriteAllBytes(string folderName, string fileName, byte[] content, bool useSharding = true) =>
            _implementation.WriteAllBytes(folderName, fileName, content, useSharding);

        /// <summary>
        /// The bool result comes from the backend, and no retry or fallback is added.
        /// </summary>
        public Task<bool> DeleteFileAsync(string folderName, string fileName, bool useSharding = true) =>
            _implementation.DeleteFileAsync(folderName, fileName, useSharding);

        public bool DeleteFile(string folderName, string fileName, bool useSharding = true) =>
            _implementation.DeleteFile(folderName, fileName, useSharding);

        /// <summary>
        /// One useSharding flag covers both the source and the destination, so the two ends cannot
        /// differ in sharding. Overwrite defaults to false.
        /// </summary>
        public Task CopyFileAsync(string sourceFolderName, string sourceFileName, string destFolderName, string destFileName, bool useSharding = true, bool overwrite = false) =>
            _implementation.CopyFileAsync(sourceFolderName, sourceFileName, destFolderName, destFileName, useSharding, overwrite);

        /// <summary>
        /// Like the copy call, it uses a single sharding flag for both ends of the move, and
        /// overwrite defaults to false.
        /// </summary>
        public Task MoveFileAsync(string sourceFolderName, string sourceFileName, string destFolderName, string destFileName, bool useSharding = true, bool overwrite = false) =>
            _implementation.MoveFileAsync(sourceFolderName, sourceFileName, destFolderName, destFileName, useSharding, overwrite);

        /// <summary>
        /// The facade keeps no reference to the returned stream, so the caller owns it and must
        /// dispose it.
        /// </summary>
        public Task<Stream> OpenReadAsync(string folderName, string fileName, bool useSharding = true) =>
            _implementation.OpenReadAsync(folderName, fileName, useSharding);

        /// <summary>
        /// The content stream is passed on as is; its position is not reset here.
        /// </summary>
        public Task<string> WriteStreamAsync(string folderName, string fileName, Stream content, bool useSharding = true) =>
            _implementation.WriteStreamAsync(folderName, fileName, content, useSharding);

        /// <summary>
        /// The IFormFile goes straight to the backend, with no size or name check at this level.
        /// </summary>
        public Task<string> UploadFileAsync(string folderName, string fileName, IFormFile file, bool useSharding = true) =>
            _implementation.UploadFileAsync(folderName, fileName, file, useSharding);

        public Task<FileDownloadResult> DownloadFileAsync(string folderName, string fileName, bool useSharding = true) =>
            _implementation.DownloadFileAsync(folderName, fileName, useSharding);

        /// <summary>
        /// Directory calls take an optional subFolder instead of a sharding flag, and null is
        /// forwarded unchanged.
        /// </summary>
        public Task<bool> DirectoryExistsAsync(string folderName, string? subFolder = null) =>
            _implementation.DirectoryExistsAsync(folderName, subFolder);

        public bool DirectoryExists(string folderName, string? subFolder = null) =>
            _implementation.DirectoryExists(folderName, subFolder);

        public Task<bool> CreateDirectoryAsync(string folderName, string? subFolder = null) =>
            _implementation.CreateDirectoryAsync(folderName, subFolder);

        public bool CreateDirectory(string folderName, string? subFolder = null) =>
            _implementation.CreateDirectory(folderName, subFolder);

        /// <summary>
        /// Recursive defaults to false and is passed through unchanged.
        /// </summary>
        public Task<bool> DeleteDirectoryAsync(string folderName, string? subFolder = null, bool recursive = false) =>
            _implementation.DeleteDirectoryAsync(folderName, subFolder, recursive);

        public bool DeleteDirectory(string folderName, string? subFolder = null, bool recursive = false) =>
            _implementation.DeleteDirectory(folderName, subFolder, recursive);

        /// <summary>
        /// When callers leave them out, the pattern defaults to "*" and the listing is not
        /// recursive.
        /// </summary>
        public Task<IReadOnlyList<string>> GetFilesAsync(string folderName, string? subFolder = null, string searchPattern = "*", bool recursive = false) =>
            _implementation.GetFilesAsync(folderName, subFolder, searchPattern, recursive);

        public Task<IReadOnlyList<FileItemInfo>> GetFilesWithInfoAsync(string folderName, string? subFolder = null, string searchPattern = "*", bool recursive = false) =>
            _implementation.GetFilesWithInfoAsync(folderName, subFolder, searchPattern, recursive);

        public Task<IReadOnlyList<string>> GetDirectoriesAsync(string folderName, string? subFolder = null) =>
            _implementation.GetDirectoriesAsync(folderName, subFolder);

        /// <summary>
        /// Default parallelism of 4 is a parameter default and does not read
        /// config.Performance.MaxDegreeOfParallelism.
        /// </summary>
        public Task<IReadOnlyList<BatchOperationResult>> WriteAllFilesBatchedAsync(IEnumerable<(string folderName, string fileName, byte[] content)> files, bool useSharding = true, int maxDegreeOfParallelism = 4) =>
            _implementation.WriteAllFilesBatchedAsync(files, useSharding, maxDegreeOfParallelism);

        /// <summary>
        /// Uses the same default parallelism of 4 as the batched write. The list of
        /// BatchOperationResult comes back from the backend unchanged.
        /// </summary>
        public Task<IReadOnlyList<BatchOperationResult>> DeleteFilesBatchedAsync(IEnumerable<(string folderName, string fileName)> files, bool useSharding = true, int maxDegreeOfParallelism = 4) =>
            _implementation.DeleteFilesBatchedAsync(files, useSharding, maxDegreeOfParallelism);

        /// <summary>
        /// Single-file metadata uses the same sharding default as the reads and writes.
        /// </summary>
        public Task<FileItemInfo> GetFileInfoAsync(string folderName, string fileName, bool useSharding = true) =>
            _implementation.GetFileInfoAsync(folderName, fileName, useSharding);

        /// <summary>
        /// Forwarded to the selected backend.
        /// </summary>
        public string GetShardFolderName(string fileName) =>
            _implementation.GetShardFolderName(fileName);

        // Helper method for local file service - public API
        public string ResolvePath(string folderName, string fileName, bool useSharding = true) =>
            _implementation.ResolvePath(folderName, fileName, useSharding);
    }
}
