/*
 * Checks the CME settlement download by writing CSV files into the datamine results folder,
 * calling new Cme(env).DownloadPrices() directly and reading back the market prices and product
 * expirations it saved. The constructor resets the database and empties the data and reprocess
 * folders. It then seeds aliases that map NG, CL and BZ to indexes 11, 12 and 13; rows with other
 * symbols produce no price. Csv and Serve let a test state only the columns the download reads.
 */
using Fast.Database.Models;
using Fast.Web.Logic;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Fast.Tests;

/// <summary>
/// The CME settlement download as Hangfire runs it, new Cme(env).DownloadPrices(), against the
/// DataMine stand-in that test.sh starts on the files these tests write to tests/results/datamine.
/// </summary>
[Collection("Database")]
public class CmeTests
{
    /// <summary>
    /// This is the full settlement header. Csv fills only BizDt, Sym, ID, SecTyp, MMY, MatDt, Exch,
    /// Desc and SettlePrice and leaves every other column empty.
    /// </summary>
    private const string Header = "BizDt,Sym,ID,StrkPx,SecTyp,MMY,MatDt,PutCall,Exch,Desc,LastTrdDt,BidPrice,OpeningPrice,SettlePrice,SettleDelta,HighLimit,LowLimit,DHighPrice,DLowPrice,HighBid,LowBid,PrevDayVol,PrevDayOI,FixingPrice,UndlyExch,UndlyID,UndlySecTyp,UndlyMMY,BankBusDay";
    /// <summary>
    /// Emptied in the constructor, so only the current test's files are offered.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(DatabaseFixture.RepoRoot, "tests", "results", "datamine");
    private readonly DatabaseFixture fixture;
    private readonly IWebHostEnvironment env;
    private readonly string reprocessFolder;

    public CmeTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        fixture.Reset();
        env = fixture.Factory.Services.GetRequiredService<IWebHostEnvironment>();
        // A file placed here is processed before the served files, and the constructor empties the
        // folder so no earlier test's file is picked up.
        reprocessFolder = Path.Combine(env.ContentRootPath, "CmePrices", "reprocess");
        foreach (var folder in new[] { DataFolder, reprocessFolder }.Where(Directory.Exists))
            foreach (var file in Directory.GetFiles(folder))
                File.Delete(file);
        Directory.CreateDirectory(DataFolder);
        Directory.CreateDirectory(reprocessFolder);
        using var db = fixture.Db();
        db.MarketIndexAliases.AddRange(new[] { ("NG", 11), ("CL", 12), ("BZ", 13) }.Select(x =>
            new MarketIndexAlias { IndexAlias = x.Item1, IndexId = x.Item2, IndexAliasTypeId = (int)MarketIndexAliasTypeId.Cmeoptsprdt }));
        db.SaveChanges();
    }

    /// <summary>A settlement file; each row is "Sym SecTyp MMY MatDt SettlePrice", "-" for blank.</summary>
    private static string Csv(string date, string exch, params string[] rows) =>
        Header + "\r\n" + string.Concat(rows.Select(r => r.Replace("-", "").Split(' ')).Select(f =>
            $"{date},{f[0]},{f[0]},,{f[1]},{f[2]},{f[3]},,{exch},\"{f[0]}, {f[2]}\",,,,{f[4]},,,,,,,,,,,,,,,\r\n"));

    /// <summary>
    /// Serve always writes NYMEX files named "&lt;name&gt;.csv". Csv removes every "-" before
    /// splitting, so "NG FUT 202502 2025-01-29 1.0" gives MatDt 20250129, and a lone "-" leaves
    /// SettlePrice empty. Desc is quoted because it contains a comma.
    /// </summary>
    private static void Serve(string name, string date, params string[] rows) =>
        File.WriteAllText(Path.Combine(DataFolder, name + ".csv"), Csv(date, "NYMEX", rows));

    private List<string> Prices()
    {
        using var db = fixture.Db();
        // Rows the download writes carry a null PublishDate, which prints as nothing and leaves
        // two spaces, as in "3.6  48".
        return db.MarketPrices.OrderBy(x => x.IndexId).ThenBy(x => x.MarketTypeId).ThenBy(x => x.PriceDate).ThenBy(x => x.ContractMonth).AsEnumerable()
            .Select(x => $"{x.IndexId} {x.MarketTypeId} {x.PriceDate:MM-dd} {x.ContractMonth:yyyy-MM-dd} {x.Price} {x.PublishDate} {x.DataInputerId}").ToList();
    }

    private List<string> Expirations()
    {
        using var db = fixture.Db();
        return db.ProductExpirations.OrderBy(x => x.ProductId).ThenBy(x => x.BenchmarkId).ThenBy(x => x.ContractMonth).AsEnumerable()
            .Select(x => $"{x.ProductId} {x.BenchmarkId} {x.ContractMonth:yyyy-MM} {x.ExpirationDate:MM-dd}").ToList();
    }

    [Fact]
    public async Task DownloadPrices_WritesFuturesOfTheNewestFilesSkipsHolidaysAndUpdatesOnRerun()
    {
        using (var db = fixture.Db())
        {
            db.Holidays.Add(new Holiday { HolidayDate = new DateOnly(2024, 12, 25) });
            db.SaveChanges();
        }
        // CmeFileCount is 2: the holiday and the 24th are the newest; the 23rd is left.
        Serve("old", "2024-12-23", "NG FUT 202502 2025-01-29 1.0");
        Serve("holiday", "2024-12-25", "NG FUT 202502 2025-01-29 9.0");
        // The OOF option, the HO row (no alias) and the blank 2025-04 price yield no price row;
        // only the aliased futures with a settle price are written.
        Serve("newest", "2024-12-24", "NG FUT 202502 2025-01-29 3.5", "NG FUT 202503 2025-02-26 3.2", "NG OOF 202502 2025-01-28 0.1",
            "CL FUT 202502 2025-01-21 70.1", "BZ FUT 202503 2025-01-31 73.5", "HO FUT 202502 2025-01-31 2.2", "NG FUT 202504 2025-03-27 -");
        Assert.True(await new Cme(env).DownloadPrices());
        // A rerun with a new price for the same key changes the February row to 3.6 instead of
        // adding a second row.
        Serve("newest", "2024-12-24", "NG FUT 202502 2025-01-29 3.6");
        await new Cme(env).DownloadPrices();

        Assert.Equal(new[] { "11 1 12-24 2025-02-01 3.6  48", "11 1 12-24 2025-03-01 3.2  48", "12 1 12-24 2025-02-01 70.1  48", "13 1 12-24 2025-03-01 73.5  48" }, Prices());
        Assert.Equal(new[] { "1 1 2025-02 01-29", "1 1 2025-03 02-26", "3 2 2025-02 01-21", "3 3 2025-03 01-31" }, Expirations());
        // After processing, the served file is kept under CmePrices in the content root.
        Assert.True(File.Exists(Path.Combine(env.ContentRootPath, "CmePrices", "newest.csv")));
        // The start registers the same call as a recurring job.
        using var connection = fixture.Factory.Services.GetRequiredService<JobStorage>().GetConnection();
        Assert.Equal(typeof(Cme), connection.GetRecurringJobs().Single(x => x.Id == "Cme.DownloadPrices").Job.Type);
    }

    [Fact]
    public async Task DownloadPrices_ProcessesADatedReprocessFileFirstAndRemovesIt()
    {
        // The date comes first in the file name. This file was written before the served one, as
        // its earlier DataInputTime shows, and it is then deleted.
        File.WriteAllText(Path.Combine(reprocessFolder, "20241220_saved.csv"), Csv("2024-12-20", "NYMEX", "CL FUT 202502 2025-01-21 69.9"));
        Serve("newest", "2024-12-24", "CL FUT 202502 2025-01-21 70.1");
        await new Cme(env).DownloadPrices();

        Assert.Equal(new[] { "12 1 12-20 2025-02-01 69.9  48", "12 1 12-24 2025-02-01 70.1  48" }, Prices());
        using var db = fixture.Db();
        Assert.True(db.MarketPrices.Single(x => x.PriceDate.Day == 20).DataInputTime < db.MarketPrices.Single(x => x.PriceDate.Day == 24).DataInputTime);
        Assert.Empty(Directory.GetFiles(reprocessFolder));
    }

    [Fact]
    public async Task DownloadPrices_FailsWithoutANymexFile()
    {
        // A lone CBT file counts as no file, so the download throws instead of returning false.
        File.WriteAllText(Path.Combine(DataFolder, "cbot.csv"), Csv("2024-12-24", "CBT", "ZC FUT 202503 2025-03-14 450"));
        var error = await Assert.ThrowsAsync<Exception>(() => new Cme(env).DownloadPrices());
        Assert.Equal("No files were available for processing.", error.Message);
    }

    [Fact]
    public async Task Upsert_OverwritesOnlyTheFutureRowKeepsExpirationsAndSkipsDatedContracts()
    {
        var day = new DateOnly(2024, 12, 24);
        var feb = new DateOnly(2025, 2, 1);
        using (var db = fixture.Db())
        {
            // The MarketTypeId 1 row is overwritten to 3.5. The type 2 row keeps its price 2 and
            // its PublishDate.
            db.MarketPrices.AddRange(
                new MarketPrice { IndexId = 11, MarketTypeId = 1, PriceDate = day, ContractMonth = feb, Price = 1, PublishDate = day, DataInputerId = 48 },
                new MarketPrice { IndexId = 11, MarketTypeId = 2, PriceDate = day, ContractMonth = feb, Price = 2, PublishDate = day, DataInputerId = 48 });
            // The file gives 01-29 for this expiration, but the existing 01-28 is kept; March's
            // expiration is added.
            db.ProductExpirations.Add(new ProductExpiration { ProductId = 1, BenchmarkId = 1, ContractMonth = feb, ExpirationDate = new DateOnly(2025, 1, 28) });
            db.SaveChanges();
        }
        // A weekly contract (a dated MMY not on the 1st) is skipped; a dated MMY on the 1st counts.
        Serve("newest", "2024-12-24", "NG FUT 202502 2025-01-29 3.5", "NG FUT 20250107 2025-01-07 3.3", "CL FUT 20250301 2025-02-20 71.0");
        await new Cme(env).DownloadPrices();

        Assert.Equal(new[] { "11 1 12-24 2025-02-01 3.5  48", "11 2 12-24 2025-02-01 2 12/24/2024 48", "12 1 12-24 2025-03-01 71  48" }, Prices());
        Assert.Equal(new[] { "1 1 2025-02 01-28", "3 2 2025-03 02-20" }, Expirations());
    }
}
