/*
 * Downloads NYMEX settlement CSVs through the DataMine client and upserts their futures settle
 * prices into MarketPrices, adding NG, CL and BZ product expirations when they are missing.
 * DownloadPrices first replays dated CSVs left in the reprocess folder. It then lists the
 * available files, keeps the BASPLS_NYMEX CSVs newest period first, and downloads up to the
 * CmeFileCount setting, skipping holiday dates. Every file, replayed or downloaded, ends in
 * ProcessFile, which writes all of its rows in one transaction. The constructor reads the system
 * user, the file count and the holidays once, and every later call uses them.
 */
using Fast.Database.Models;
using Fast.Shared;
using Fast.Shared.Logic.FileService;
using Fast.Web.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Fast.Web.Logic;

public class Cme
{
    private readonly IWebHostEnvironment env;
    private readonly CmeDataMineApiClient apiClient;
    private readonly int systemUserId;
    /// <summary>
    /// The upper bound on how many listed files one run downloads, starting from the newest.
    /// </summary>
    private readonly int cmeFileCount;
    /// <summary>
    /// Price dates whose files are skipped; they are loaded once, so holidays added later are seen
    /// only by a new instance.
    /// </summary>
    private readonly HashSet<DateOnly> holidays;
    private readonly FileService fileService;

    public Cme(IWebHostEnvironment env)
    {
        this.env = env;
        var config = new FileServiceConfig(env.ContentRootPath);
        fileService = new FileService(config);
        apiClient = new CmeDataMineApiClient(env, fileService);

        using MyDbContext context = ProgramShared.CreateContext();
        // First throws if there is no System user or no CmeFileCount setting, and int.Parse throws
        // on a non-numeric value.
        systemUserId = context.AppUsers.Where(x => x.UserName == "System").First().Id;
        cmeFileCount = int.Parse(context.AppSettings.Where(x => x.Name == "CmeFileCount").First().Value);
        holidays = context.Holidays.Where(x => x.HolidayDate != null).Select(x => x.HolidayDate!.Value).ToHashSet();
    }

    public async Task<bool> DownloadPrices()
    {
        // Replayed files are written first, so a fresh download for the same index, price date and
        // contract month overwrites their prices.
        await ReprocessOldPriceFiles();

        var filesResponse = await apiClient.GetListResponseAsync();

        // Sorting by Period descending makes the first cmeFileCount entries the newest ones. The
        // upper-casing makes the dataset and extension match regardless of case.
        var candidates = filesResponse.Files
            .Where(q => q.Dataset.ToUpperInvariant() == "BASPLS_NYMEX" && q.FileName.ToUpperInvariant().EndsWith(".CSV"))
            .OrderByDescending(q => q.Period).ToList();

        // An empty list raises an exception rather than returning false, so the method only ever
        // returns true.
        if (candidates.Count == 0)
        {
            throw new Exception("No files were available for processing.");
        }

        if (candidates.Count != 0)
        {
            await DownloadFiles(candidates);
        }

        return true;
    }

    private async Task ReprocessOldPriceFiles()
    {
        string reprocessDir = Path.Combine("CmePrices", "reprocess");
        // Creating the folder first gives the listing below a folder to read.
        await fileService.CreateDirectoryAsync(reprocessDir, null);

        IReadOnlyList<string> files = await fileService.GetFilesAsync(reprocessDir, null, "*");

        // Only names starting with eight digits qualify, because those digits are later parsed as
        // the yyyyMMdd price date.
        string[] tmpFiles = files.Where(f =>
                            f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                            &&
                            System.Text.RegularExpressions.Regex.IsMatch(f, @"^\d{8}.*\.csv$")).ToArray();

        // Replayed files are processed by a fresh instance, whose constructor queries the user,
        // the setting and the holidays again.
        Cme cmeProcessor = new Cme(env);

        foreach (var fileName in tmpFiles)
        {
            // Download the file content
            var download = await fileService.DownloadFileAsync(reprocessDir, fileName);

            using (StreamReader reader = new StreamReader(download.Stream))
            {
                string content = await reader.ReadToEndAsync();

                List<DataMineSettlementRecord> records = CmeDataMineApiClient.GetRecordsFromFileText(content);

                string dateString = fileName.Substring(0, 8);
                // If the eight digits are not a valid date, ParseExact throws and ends the loop,
                // and this file and the rest stay in the folder.
                DateOnly priceDate = DateOnly.ParseExact(dateString, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

                await cmeProcessor.ProcessFile(priceDate, records);

                // The file is deleted only after ProcessFile has committed its prices, so a
                // failure leaves it to be replayed on the next run.
                await fileService.DeleteFileAsync(reprocessDir, fileName);
            }
        }
    }

    private async Task DownloadFiles(List<DataMineFileDetail> fileDetails)
    {
        // The count is clamped to the list length; a setting of zero or less downloads nothing.
        int numFilesToProcess = cmeFileCount;

        if (numFilesToProcess > fileDetails.Count)
        {
            numFilesToProcess = fileDetails.Count;
        }

        for (int i = 0; i < numFilesToProcess; i++)
        {
            var filteredRecord = fileDetails[i];

            await DownloadFile(filteredRecord);
        }
    }

    private async Task DownloadFile(DataMineFileDetail fileDetail)
    {
        DateOnly priceDate = DateOnly.ParseExact(fileDetail.Yyyymmdd, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

        // Holiday files are skipped before download, so no raw copy is saved and no prices are
        // written.
        if (holidays.Contains(priceDate))
        {
            return;
        }

        // This call also saves the raw CSV as "{fid}.csv" under CmePrices before parsing it.
        List<DataMineSettlementRecord> records = await apiClient.GetSettlementDataAsync(fileDetail.Fid);

        await ProcessFile(priceDate, records);
    }

    private async Task ProcessFile(DateOnly priceDate, List<DataMineSettlementRecord> records)
    {
        using var db = ProgramShared.CreateContext();

        // Maps each alias of this alias type to its index id; two aliases differing only in case
        // make ToDictionary throw.
        var relevantIndexes = db.MarketIndexAliases
            .Where(q => q.IndexAliasTypeId == (int)MarketIndexAliasTypeId.Cmeoptsprdt)
            .Select(q => new { q.IndexAlias, q.IndexId })
            .ToDictionary(x => x.IndexAlias, x => x.IndexId, StringComparer.OrdinalIgnoreCase); // Case-insensitive comparison

        Dictionary<string, int> expirationProductsBySymbol = new()
        {
            { "NG", (int)Fast.Logic.Product.NaturalGas }, // Natural Gas
            { "CL", (int)Fast.Logic.Product.CrudeOil }, // NYMEX Crude Oil
            { "BZ", (int)Fast.Logic.Product.CrudeOil } // Brent Crude Oil
        };

        Dictionary<string, int> expirationBenchmarksBySymbol = new()
        {
            { "NG",1 }, // Henry Hub
            { "CL",2 }, // WTI
            { "BZ",3 } // Brent
        };

        var expirationProductIds = expirationProductsBySymbol.Values.ToList();

        // Existing expirations are read once, before the loop, keyed by product, contract month
        // and benchmark.
        var existingExpirationItems = await db.ProductExpirations
                .Where(q => expirationProductIds.Contains(q.ProductId))
                .Select(q => new { q.ProductId, q.ContractMonth, q.BenchmarkId, q.ExpirationDate })
                .ToDictionaryAsync(x => (x.ProductId, x.ContractMonth, x.BenchmarkId), x => x.ExpirationDate);

        // The alias lookup ignores case, but the symbol maps above do not. A lower-case "ng"
        // therefore gets a price but no expiration.
        List<DataMineSettlementRecord> relevantRecords = records.Where(x => relevantIndexes.ContainsKey(x.Sym) && x.SecTyp.Equals("fut", StringComparison.OrdinalIgnoreCase)).ToList();

        var strategy = db.Database.CreateExecutionStrategy();
        // The execution strategy may rerun the whole delegate, so the transaction is begun inside
        // it and each attempt gets its own.
        await strategy.ExecuteAsync(async () =>
        {
            var transaction = await db.Database.BeginTransactionAsync();
            try
            {
                foreach (DataMineSettlementRecord record in relevantRecords)
                {
                    bool hasSym = !string.IsNullOrWhiteSpace(record.Sym);
                    bool hasSettlePrice = record.SettlePrice.HasValue;
                    // The contract month must fall on the first of a month; a record failing any
                    // of these checks is skipped entirely.
                    bool hasMMY = record.MMY.HasValue && record.MMY!.Value.Day == 1;

                    if (hasSym && hasSettlePrice && hasMMY)
                    {
                        string sym = record.Sym;
                        double settlePrice = Convert.ToDouble(record.SettlePrice.GetValueOrDefault());
                        DateOnly contractMonth = record.MMY.GetValueOrDefault();

                        if (expirationProductsBySymbol.ContainsKey(sym) && record.MatDt.HasValue)
                        {
                            int expirationProductId = expirationProductsBySymbol[sym];
                            int expirationBenchmarkId = expirationBenchmarksBySymbol[sym];

                            var key = (expirationProductId, contractMonth, expirationBenchmarkId);

                            // An expiration is only ever added, never updated, and only when the
                            // record carries a maturity date.
                            if (!existingExpirationItems.ContainsKey(key))
                            {
                                var productExpiration = new ProductExpiration
                                {
                                    ProductId = expirationProductId,
                                    BenchmarkId = expirationBenchmarkId,
                                    ContractMonth = contractMonth,
                                    ExpirationDate = record.MatDt.GetValueOrDefault()
                                };
                                db.ProductExpirations.Add(productExpiration);
                            }
                        }

                        int indexId = relevantIndexes[record.Sym];

                        // The price row is identified by index, Future type, price date and
                        // contract month. A match is overwritten in place and its PublishDate is
                        // cleared.
                        var lookup = await db.MarketPrices
                            .Where(q => indexId == q.IndexId && q.MarketTypeId == (int)MarketTypeId.Future && q.PriceDate == priceDate && q.ContractMonth == contractMonth)
                            .FirstOrDefaultAsync();

                        if (lookup == null)
                        {
                            lookup = new MarketPrice();
                            db.MarketPrices.Add(lookup);
                        }

                        lookup.IndexId = indexId;
                        lookup.MarketTypeId = (int)MarketTypeId.Future;
                        lookup.PriceDate = priceDate;
                        lookup.ContractMonth = contractMonth;
                        lookup.PublishDate = null;
                        lookup.Price = settlePrice;
                        lookup.DataInputerId = systemUserId;
                        lookup.DataInputTime = DateTime.UtcNow;
                    }
                }

                // Every addition is saved in one call and then committed. If anything throws
                // first, the transaction is disposed without a commit and nothing from this file
                // is kept.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            finally
            {
                transaction?.Dispose();
            }
        });
    }
}
