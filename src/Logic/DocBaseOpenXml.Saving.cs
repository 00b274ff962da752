/*
 * Stores the loaded Word package and error reports through the shared file service. Save and
 * SaveAsync both go through SaveToMemoryStream. It flushes the edited parts and copies the package
 * into a new stream, and its bytes are then written under the caller's file name. The exception
 * writers build a short text report and store it under a new GUID-based name in the same files
 * folder. Each save member checks the disposed flag first, so none of them runs after Dispose.
 */
using DocumentFormat.OpenXml.Packaging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Fast.Logic
{
    public abstract partial class DocBaseOpenXml : IDisposable
    {
        /// <summary>
        /// Returns the generated name so the caller can refer to the report. Reports are written
        /// with sharding off, while saved documents default to sharding on.
        /// </summary>
        protected string WriteExceptionToFile(Exception exception, string dealNum)
        {
            string fileName = $"{Util.String.GetNewGuid()}.txt";

            string fileText = GetErrorText(exception, dealNum);
            byte[] contentBytes = System.Text.Encoding.UTF8.GetBytes(fileText);
            fileService.WriteAllBytes(filesFolderName, fileName, contentBytes, false);

            return fileName;
        }

        protected async Task<string> WriteExceptionToFileAsync(Exception exception, string dealNum)
        {
            string fileName = $"{Util.String.GetNewGuid()}.txt";

            string fileText = GetErrorText(exception, dealNum);
            byte[] contentBytes = System.Text.Encoding.UTF8.GetBytes(fileText);
            await fileService.WriteAllBytesAsync(filesFolderName, fileName, contentBytes, false);

            return fileName;
        }

        /// <summary>
        /// The report is one "Deal #:" line followed by the text from
        /// Util.String.GetExceptionMessage. A null dealNum leaves only the label on that line.
        /// </summary>
        private static string GetErrorText(Exception exception, string dealNum)
        {
            string dealString = "Deal #: " + dealNum + Environment.NewLine;
            string exceptionMessageString = Util.String.GetExceptionMessage(exception);
            return dealString + exceptionMessageString;
        }

        /// <summary>
        /// Returns the name it was given unchanged, and passes useSharding straight to the file
        /// service.
        /// </summary>
        public string Save(string outputFileName, bool useSharding = true)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            if (wordprocessingDocument is null)
            {
                throw new InvalidOperationException("document is not loaded or has been disposed.");
            }

            MemoryStream memoryStream = SaveToMemoryStream();
            byte[] fileBytes = memoryStream.ToArray();
            fileService.WriteAllBytes(filesFolderName, outputFileName, fileBytes, useSharding);

            return outputFileName;
        }

        public async Task<string> SaveAsync(string outputFileName, bool useSharding = true)
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            if (wordprocessingDocument is null)
            {
                throw new InvalidOperationException("document is not loaded or has been disposed.");
            }

            MemoryStream memoryStream = SaveToMemoryStream();
            byte[] fileBytes = memoryStream.ToArray();
            await fileService.WriteAllBytesAsync(filesFolderName, outputFileName, fileBytes, useSharding);

            return outputFileName;
        }

        public MemoryStream SaveToMemoryStream()
        {
            ObjectDisposedException.ThrowIf(disposed, this);

            if (wordprocessingDocument is null)
            {
                throw new InvalidOperationException("document is not loaded or has been disposed.");
            }

            // The main part is saved before the package so that the edited DOM reaches the backing
            // stream before Clone copies the package.
            mainDocumentPart?.Document.Save();
            wordprocessingDocument.Save();

            var outputMemoryStream = new MemoryStream();
            // Cloning into a separate stream leaves the working document open for more edits, and
            // disposing the clone finishes writing the copy.
            using (var savedDocument = wordprocessingDocument.Clone(outputMemoryStream))
            {
                savedDocument.Save();
            }

            // Rewound so readers start at the first byte. The caller owns the returned stream.
            outputMemoryStream.Position = 0;
            return outputMemoryStream;
        }

        /// <summary>
        /// The disposed flag turns repeated calls into no-ops. With disposing false, only the flag
        /// is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The document is closed first: closing it writes into the stream.
                    wordprocessingDocument?.Dispose();
                    documentMemoryStream?.Dispose();
                }

                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
