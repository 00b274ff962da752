/*
 * Converts Office documents to PDF and merges PDFs by posting multipart forms to a Gotenberg
 * service. Its base URL is read from appsettings.json on every call, with a default when the file
 * or section is missing. ConvertAsync, ConvertDocxAsync and ConvertXlsxAsync all go through
 * ConvertToStream, and the merge methods go through MergePdfsFromBytes. Both build the form, post
 * it, and return the whole response body as a MemoryStream. Files are read and written through the
 * IFileService passed in, with useSharding handed through unchanged, and whole files are held in
 * memory at each step.
 */
using Fast.Shared.Logic.FileService;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Headers;

namespace Fast.Shared.Logic
{
    public static class PdfConverter
    {
        private class GotenbergClientOptions
        {
            /// <summary>
            /// The configuration section key that LoadConfiguration binds to this class; the
            /// ServiceUrl default below applies when the file or the section is absent.
            /// </summary>
            public const string SectionName = "GotenbergSharpClient";

            /// <summary>
            /// Base URL of the Gotenberg service, e.g. "http://localhost:3000"
            /// </summary>
            public string ServiceUrl { get; set; } = "http://cloud.dorbeto.com:3000";
        }

        /// <summary>
        /// Converts a DOCX/XLSX stream to a PDF using a Gotenberg service.
        /// </summary>
        public static async Task ConvertAsync(IFileService fileService, string inputFolderName, string inputFileName, string outputFolderName, string outputFileName, bool useSharding = false)
        {
            // ---- Read input file ----------------------------------------------
            var docxBytes = await fileService.ReadAllBytesAsync(inputFolderName, inputFileName, useSharding);
            // The whole input is already in memory as a byte array; ConvertToStream copies it
            // again with ToArray, which ignores Position.
            using var ms = new MemoryStream(docxBytes);
            ms.Position = 0;

            // Passing the real input name lets GetMimeType pick the part's content type from its
            // extension, for example the spreadsheet type for a .xlsx name.
            var pdfBytesStream = await ConvertToStream(ms, inputFileName);
            var pdfBytes = pdfBytesStream.ToArray();

            await fileService.WriteAllBytesAsync(outputFolderName, outputFileName, pdfBytes, useSharding);

            Console.WriteLine($"Successfully converted: {inputFileName} → {outputFileName}");
            return;
        }

        public static async Task ConvertDocxAsync(MemoryStream docxStream, IFileService fileService, string outputFolderName, string outputFileName, bool useSharding = false)
        {
            // The name exists only to give the uploaded form part a .docx extension and the
            // matching MIME type. Nothing is saved under it; the PDF is written under
            // outputFileName.
            string tempFileName = "temp-" + Fast.Logic.Util.String.GetNewGuid() + ".docx";

            var outputStream = await ConvertToStream(docxStream, tempFileName);
            var pdfBytes = outputStream.ToArray();

            await fileService.WriteAllBytesAsync(outputFolderName, outputFileName, pdfBytes, useSharding);

            Console.WriteLine($"Successfully converted DOCX to PDF: {outputFileName}");
            return;
        }

        public static async Task ConvertXlsxAsync(MemoryStream xlsxStream, IFileService fileService, string outputFolderName, string outputFileName, bool useSharding = false)
        {
            // Same as ConvertDocxAsync, but with a .xlsx extension so the part gets the
            // spreadsheet MIME type.
            string tempFileName = "temp-" + Fast.Logic.Util.String.GetNewGuid() + ".xlsx";

            var outputStream = await ConvertToStream(xlsxStream, tempFileName);
            var pdfBytes = outputStream.ToArray();

            await fileService.WriteAllBytesAsync(outputFolderName, outputFileName, pdfBytes, useSharding);

            Console.WriteLine($"Successfully converted XLSX to PDF: {outputFileName}");
            return;
        }

        public static async Task<MemoryStream> ConvertToStream(MemoryStream documentStream, string inputFileName)
        {
            var options = LoadConfiguration();
            // TrimEnd avoids a double slash when the configured URL ends with '/'.
            // LoadConfiguration runs on each call, so a changed appsettings.json takes effect on
            // the next conversion.
            var endpoint = options.ServiceUrl.TrimEnd('/') + "/forms/libreoffice/convert";

            using var httpClient = new HttpClient();
            // A conversion that runs past 15 seconds is cancelled by HttpClient and surfaces as an
            // exception through the catch below.
            httpClient.Timeout = TimeSpan.FromSeconds(15);

            using var form = new MultipartFormDataContent();

            // ToArray copies the full buffer regardless of the stream's Position, so a caller need
            // not rewind the stream first.
            var bytes = documentStream.ToArray();
            var mime = GetMimeType(inputFileName);

            var fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(mime);

            // The single document goes under the field name "files", with inputFileName as the
            // part's file name.
            form.Add(fileContent, "files", inputFileName);

            HttpResponseMessage response;
            try
            {
                response = await httpClient.PostAsync(endpoint, form);
                // Any non-success status throws HttpRequestException here; the catch logs it and
                // rethrows it unchanged, so callers see the original exception.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error converting file: {ex.Message}");
                throw;
            }

            var resultBytes = await response.Content.ReadAsByteArrayAsync();

            // The returned stream is new and starts at position 0; the caller owns it.
            var ms = new MemoryStream(resultBytes);
            ms.Position = 0;

            Console.WriteLine($"Successfully converted: {inputFileName} to PDF");

            return ms;
        }

        /// <summary>
        /// Merges multiple PDF files into a single PDF file using a Gotenberg service.
        /// </summary>
        /// <param name="fileService"></param>
        /// <param name="pdfFiles">A collection of tuples containing folder and file names for input PDFs.</param>
        /// <param name="useSharding">Whether to use sharding for file paths.</param>
        /// <returns>A stream containing the merged PDF.</returns>
        public static async Task<MemoryStream> MergePdfsAsync(IFileService fileService, IEnumerable<(string folderName, string fileName)> pdfFiles, bool useSharding = false)
        {
            // Null or empty input is rejected before any file is read; pdfFiles is enumerated
            // again by the loop below.
            if (pdfFiles == null || !pdfFiles.Any())
            {
                throw new ArgumentException("The list of PDF files cannot be null or empty.", nameof(pdfFiles));
            }

            var pdfBytesList = new List<(string fileName, byte[] bytes)>();

            // Files are read one after another in the order given, and only the file name is kept
            // with the bytes, as the part's name in the form.
            foreach (var (folderName, fileName) in pdfFiles)
            {
                var pdfBytes = await fileService.ReadAllBytesAsync(folderName, fileName, useSharding);
                pdfBytesList.Add((fileName, pdfBytes));
            }

            return await MergePdfsFromBytes(pdfBytesList);
        }

        /// <summary>
        /// Merges multiple PDF files into a single PDF file using a Gotenberg service and saves it to a specified output location.
        /// </summary>
        /// <param name="fileService"></param>
        /// <param name="pdfFiles">A collection of tuples containing folder and file names for input PDFs.</param>
        /// <param name="outputFolderName">The folder name for the merged output PDF.</param>
        /// <param name="outputFileName">The file name for the merged output PDF.</param>
        /// <param name="useSharding">Whether to use sharding for file paths.</param>
        /// <returns>Nothing.</returns>
        public static async Task MergePdfsAndSaveAsync(IFileService fileService, IEnumerable<(string folderName, string fileName)> pdfFiles, string outputFolderName, string outputFileName, bool useSharding = false)
        {
            // An empty list throws from MergePdfsAsync before anything is written to the output
            // location.
            var stream = await MergePdfsAsync(fileService, pdfFiles, useSharding);
            var bytes = stream.ToArray();
            await fileService.WriteAllBytesAsync(outputFolderName, outputFileName, bytes, useSharding);

            Console.WriteLine($"Successfully merged {pdfFiles.Count()} PDF(s) and saved to: {outputFileName}");
        }

        public static async Task<MemoryStream> MergePdfsFromBytes(IEnumerable<(string fileName, byte[] bytes)> pdfBytesList)
        {
            if (pdfBytesList == null || !pdfBytesList.Any())
            {
                throw new ArgumentException("The list of PDF data cannot be null or empty.", nameof(pdfBytesList));
            }

            var options = LoadConfiguration();
            // Gotenberg endpoint for merging PDFs: /forms/pdfengines/merge
            var endpoint = options.ServiceUrl.TrimEnd('/') + "/forms/pdfengines/merge";

            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30); // Merging can take longer

            using var form = new MultipartFormDataContent();

            // Each PDF becomes its own part under the same field name "files" with the
            // application/pdf type, added in the order the sequence yields them.
            foreach (var (fileName, bytes) in pdfBytesList)
            {
                var fileContent = new ByteArrayContent(bytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");

                // The Gotenberg /forms/pdfengines/merge endpoint expects multiple 'files' keys.
                form.Add(fileContent, "files", fileName);
            }

            HttpResponseMessage response;
            try
            {
                response = await httpClient.PostAsync(endpoint, form);
                // Same error handling as ConvertToStream: a failed status or the 30-second timeout
                // is logged and rethrown.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error merging PDF files: {ex.Message}");
                throw;
            }

            var resultBytes = await response.Content.ReadAsByteArrayAsync();

            // Create a new MemoryStream with the merged PDF content
            var ms = new MemoryStream(resultBytes);
            // Note: The caller is responsible for disposing this stream.

            Console.WriteLine($"Successfully merged {pdfBytesList.Count()} PDF(s) into a MemoryStream.");

            return ms;
        }

        private static string GetMimeType(string fileName)
        {
            // Lower-casing lets "Report.DOCX" match ".docx". A name with no extension gives an
            // empty string and falls to application/octet-stream, as do .pdf and any other type
            // not listed.
            var ext = Path.GetExtension(fileName).ToLowerInvariant();

            return ext switch
            {
                ".docx" =>
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document",

                ".xlsx" =>
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",

                ".pptx" =>
                    "application/vnd.openxmlformats-officedocument.presentationml.presentation",

                _ => "application/octet-stream"
            };
        }

        private static GotenbergClientOptions LoadConfiguration()
        {
            // Get the current working directory
            var currentDirectory = Directory.GetCurrentDirectory();

            // Try different possible locations for appsettings.json
            var possiblePaths = new[]
            {
                Path.Combine(currentDirectory, "appsettings.json"),
                Path.Combine(currentDirectory, "..", "Fast.Shared", "appsettings.json"),
            };

            // The working directory's appsettings.json wins over the one in a sibling Fast.Shared
            // folder. Both paths depend on Directory.GetCurrentDirectory, not on where the
            // assembly lives.
            string? configPath = possiblePaths.FirstOrDefault(File.Exists);
            if (configPath == null)
            {
                Console.WriteLine("Warning: appsettings.json not found. Using default Gotenberg configuration.");
                return new GotenbergClientOptions();
            }

            // A file was found, so optional is false; a file that is not valid JSON makes Build
            // throw.
            var builder = new ConfigurationBuilder().AddJsonFile(configPath, optional: false, reloadOnChange: false);
            var config = builder.Build();

            var options = new GotenbergClientOptions();
            var section = config.GetSection(GotenbergClientOptions.SectionName);
            if (!section.Exists())
            {
                Console.WriteLine($"Warning: Configuration section '{GotenbergClientOptions.SectionName}' not found in appsettings.json. Using default Gotenberg configuration.");
                return options;
            }
            // Bind sets only keys present in the section, so a section without ServiceUrl keeps
            // the default.
            section.Bind(options);
            return options;
        }
    }
}
