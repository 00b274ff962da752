/*
 * Builds document catalogs for deal tickets, gas invoices and crude invoices. Each public method
 * is a self-contained job: it opens its own database context, loads one row per document with its
 * lookup fields and file names, and passes the rows to CreateCatalogAsync under a catalog name.
 * The constructor supplies the file service and folder map that those catalog calls rely on.
 */
using Fast.Shared;
using Fast.Shared.Logic.FileService;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace Fast.Web.Logic
{
    public partial class JobsHelper
    {
        /// <summary>
        /// Serves both as a catalog name and as the key of its document folder in the folder map.
        /// </summary>
        public const string InvoicesGas = "InvoicesGas";
        public const string InvoicesCrude = "InvoicesCrude";

        private readonly IFileService fileService;
        /// <summary>Each catalog's document folder and the local folder the file service keeps it in.</summary>
        private readonly Dictionary<string, string> documentFolderNamesAndPaths;

        /// <summary>
        /// Hangfire builds it with the program's IWebHostEnvironment. The document folders are
        /// mapped to the folders the file service stores them in: a "FileService:LocalFolderMappings"
        /// setting, else the folder of that name under the content root.
        /// </summary>
        public JobsHelper(IWebHostEnvironment env)
        {
            var config = new FileServiceConfig(env.ContentRootPath);
            // TryAdd keeps a mapping already present in the config, so only unmapped folders fall
            // back to the content-root path.
            foreach (var folder in new[] { "DealTickets", InvoicesGas, InvoicesCrude, "PaymentInstructions", "PipelineRates", "PipelineDiscounts", "SalesTaxExemptionCertificates" })
                config.LocalFolderMappings.TryAdd(folder, Path.Combine(env.ContentRootPath, folder));
            // This is the same dictionary object the file service's config holds, so both see the
            // same folder paths.
            documentFolderNamesAndPaths = config.LocalFolderMappings;
            fileService = new FileService(config);
        }

        public async Task CreateDealTicketsCatalog()
        {
            // Each job creates and disposes its own context.
            using var db = ProgramShared.CreateContext();

            // The inner join drops confirmations whose ticket number has no deal. The filter keeps
            // only confirmations with a non-empty ticket file name. A missing counterparty or
            // internal entity becomes an empty string.
            var list = db.DealConfirmations
                .Join(db.Deals, dc => dc.TicketNum, d => d.TicketNum, (dc, d) => new { dc, d })
                .Where(h => h.dc.TicketFile != null && h.dc.TicketFile != "")
                .Select(h => new
                {
                    TicketNum = h.d.TicketNum,
                    TradingDate = h.d.TradingDate,
                    Counterparty = h.d.Counterparty == null ? "" : h.d.Counterparty.Name,
                    InternalEntity = h.d.InternalEntity == null ? "" : h.d.InternalEntity.Name,
                    Product = h.d.Product.Name,
                    TicketDate = h.dc.TicketDate,
                    FileNameOriginal = h.dc.TicketFile,
                    FileNameOnDisk = h.dc.TicketFileNameOnDisk
                })
                .AsNoTracking()
                .ToList();

            await CreateCatalogAsync("DealTickets", list);
        }

        public async Task CreateGasInvoicesCatalog()
        {
            using var db = ProgramShared.CreateContext();
            // No filter is applied, so every gas invoice row is catalogued, whether or not it has
            // a file name.
            var list = db.InvoiceGas.Select(q => new
            {
                InvoiceNum = q.InvoiceNum,
                Month = q.Month,
                Counterparty = q.Counterparty.Name,
                InternalEntity = q.InternalEntity.Name,
                FileNameOriginal = q.FileNameOriginal,
                FileNameOnDisk = q.FileNameOnDisk,
            }).AsNoTracking().ToList();
            await CreateCatalogAsync(InvoicesGas, list);
        }

        public async Task CreateCrudeInvoicesCatalog()
        {
            using var db = ProgramShared.CreateContext();
            // Mirrors the gas query on the crude invoice table, with the same fields and no
            // filter.
            var list = db.InvoiceCrudes.Select(q => new
            {
                InvoiceNum = q.InvoiceNum,
                Month = q.Month,
                Counterparty = q.Counterparty.Name,
                InternalEntity = q.InternalEntity.Name,
                FileNameOriginal = q.FileNameOriginal,
                FileNameOnDisk = q.FileNameOnDisk,
            }).AsNoTracking().ToList();
            await CreateCatalogAsync(InvoicesCrude, list);
        }
    }
}
