/*
 * Defines the exceptions the file service raises. A base type stamps each instance with a short
 * correlation ID, the backend and, where known, the folder and file. Subtypes build their message
 * from the folder and file names and add one extra field where needed: retry delay, retry time or
 * file size. Every subtype constructor chains to one of the four base constructors, so all of them
 * carry a correlation ID and a Backend, which is FileServiceBackend.Unknown when the caller passes
 * none. ToString puts these fields ahead of the standard exception text, for logs.
 */
using System;

namespace Fast.Shared.Logic.FileService
{
    /// <summary>
    /// Represents errors that occur during file service operations
    /// </summary>
    public class FileServiceException : Exception
    {
        /// <summary>
        /// Correlation ID for tracking this operation across backends
        /// </summary>
        public string CorrelationId { get; }

        /// <summary>
        /// Folder name that was being operated on (if applicable)
        /// </summary>
        public string? FolderName { get; }

        /// <summary>
        /// File name that was being operated on (if applicable)
        /// </summary>
        public string? FileName { get; }

        /// <summary>
        /// Backend that threw the exception (LocalFile or SharePoint)
        /// </summary>
        public FileServiceBackend Backend { get; }

        public FileServiceException(string message, FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message)
        {
            // The "N" format gives 32 hex digits with no hyphens, and the range keeps the first
            // 12. A new ID is drawn for each instance, so an exception that wraps another gets its
            // own ID rather than the inner one's.
            CorrelationId = Guid.NewGuid().ToString("N")[..12];
            Backend = backend;
        }

        /// <summary>
        /// Used when a folder or file is known but there is no inner exception; either name may be
        /// null, and ToString then shows N/A for it.
        /// </summary>
        public FileServiceException(
            string message,
            string? folderName,
            string? fileName,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message)
        {
            CorrelationId = Guid.NewGuid().ToString("N")[..12];
            FolderName = folderName;
            FileName = fileName;
            Backend = backend;
        }

        /// <summary>
        /// Keeps the inner exception through base(message, innerException), so the base.ToString()
        /// call in ToString also prints its details; FolderName and FileName stay null here.
        /// </summary>
        public FileServiceException(
            string message,
            Exception innerException,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message, innerException)
        {
            CorrelationId = Guid.NewGuid().ToString("N")[..12];
            Backend = backend;
        }

        public FileServiceException(
            string message,
            string? folderName,
            string? fileName,
            Exception innerException,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message, innerException)
        {
            CorrelationId = Guid.NewGuid().ToString("N")[..12];
            FolderName = folderName;
            FileName = fileName;
            Backend = backend;
        }

        public override string ToString()
        {
            // Example: folder "docs" with no file gives "[id] Backend: message (Folder: docs,
            // File: N/A)". The next line then carries the type name, message, inner exception and
            // stack trace from Exception.ToString.
            return $"[{CorrelationId}] {Backend}: {Message} " +
                   $"(Folder: {FolderName ?? "N/A"}, File: {FileName ?? "N/A"})" +
                   $"{Environment.NewLine}{base.ToString()}";
        }
    }

    /// <summary>
    /// File or directory not found
    /// </summary>
    public class FileServiceFileNotFoundException : FileServiceException
    {
        /// <summary>
        /// The message is "File not found: {fileName} in folder {folderName}" followed by a newline
        /// and details. A null details interpolates as empty, so the message then ends with the
        /// newline.
        /// </summary>
        public FileServiceFileNotFoundException(
            string folderName,
            string fileName,
            FileServiceBackend backend = FileServiceBackend.Unknown,
            string? details = null)
            : base($"File not found: {fileName} in folder {folderName}\n{details}", folderName, fileName, backend)
        {
        }

        public FileServiceFileNotFoundException(
            string folderName,
            string fileName,
            Exception innerException,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base($"File not found: {fileName} in folder {folderName}", folderName, fileName, innerException, backend)
        {
        }
    }

    /// <summary>
    /// Directory not found
    /// </summary>
    public class FileServiceDirectoryNotFoundException : FileServiceException
    {
        /// <summary>
        /// Passes null for the file name, so FileName stays null and ToString shows File: N/A.
        /// </summary>
        public FileServiceDirectoryNotFoundException(
            string folderName,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base($"Directory not found: {folderName}", folderName, null, backend)
        {
        }

        public FileServiceDirectoryNotFoundException(
            string folderName,
            Exception innerException,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base($"Directory not found: {folderName}", folderName, null, innerException, backend)
        {
        }
    }

    /// <summary>
    /// Access denied to file or directory
    /// </summary>
    public class FileServiceAccessDeniedException : FileServiceException
    {
        /// <summary>
        /// The file part appears only when fileName is not null: ("hr", "a.pdf") gives "Access
        /// denied to file a.pdf in folder hr", while ("hr", null) gives "Access denied to folder
        /// hr".
        /// </summary>
        public FileServiceAccessDeniedException(
            string folderName,
            string? fileName,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base($"Access denied to {(fileName != null ? $"file {fileName} in " : "")}folder {folderName}",
                  folderName, fileName, backend)
        {
        }

        public FileServiceAccessDeniedException(
            string folderName,
            string? fileName,
            Exception innerException,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base($"Access denied to {(fileName != null ? $"file {fileName} in " : "")}folder {folderName}",
                  folderName, fileName, innerException, backend)
        {
        }
    }

    /// <summary>
    /// File already exists when creation was expected to fail
    /// </summary>
    public class FileServiceFileExistsException : FileServiceException
    {
        public FileServiceFileExistsException(
            string folderName,
            string fileName,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base($"File already exists: {fileName} in folder {folderName}", folderName, fileName, backend)
        {
        }
    }

    /// <summary>
    /// Rate limit exceeded (429 Too Many Requests)
    /// </summary>
    public class FileServiceThrottledException : FileServiceException
    {
        /// <summary>
        /// Suggested retry delay from Retry-After header
        /// </summary>
        public TimeSpan? RetryAfter { get; }

        /// <summary>
        /// Takes no folder or file names, so both stay null; RetryAfter is null when the caller has
        /// no delay to suggest.
        /// </summary>
        public FileServiceThrottledException(
            string message,
            TimeSpan? retryAfter = null,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message, backend)
        {
            RetryAfter = retryAfter;
        }

        public FileServiceThrottledException(
            string message,
            Exception innerException,
            TimeSpan? retryAfter = null,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message, innerException, backend)
        {
            RetryAfter = retryAfter;
        }
    }

    /// <summary>
    /// Circuit breaker is open, backend is unavailable
    /// </summary>
    public class FileServiceCircuitOpenException : FileServiceException
    {
        /// <summary>
        /// RetryAt is the caller-supplied time after which the backend may be tried again, or null
        /// when none is given; like the other extra fields, it is set only in the constructor.
        /// </summary>
        public FileServiceCircuitOpenException(
            string message,
            DateTime? retryAt = null,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message, backend)
        {
            RetryAt = retryAt;
        }

        public DateTime? RetryAt { get; }
    }

    /// <summary>
    /// File upload failed
    /// </summary>
    public class FileServiceUploadException : FileServiceException
    {
        /// <summary>
        /// File size that failed to upload
        /// </summary>
        public long? FileSize { get; }

        /// <summary>
        /// FileSize is optional, so the exception can be raised before the size is known; the
        /// message is used as given rather than built from the names.
        /// </summary>
        public FileServiceUploadException(
            string message,
            string folderName,
            string fileName,
            long? fileSize = null,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message, folderName, fileName, backend)
        {
            FileSize = fileSize;
        }

        public FileServiceUploadException(
            string message,
            string folderName,
            string fileName,
            Exception innerException,
            long? fileSize = null,
            FileServiceBackend backend = FileServiceBackend.Unknown)
            : base(message, folderName, fileName, innerException, backend)
        {
            FileSize = fileSize;
        }
    }
}
