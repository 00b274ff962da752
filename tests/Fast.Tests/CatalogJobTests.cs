/*
 * Runs each document catalog job the way Hangfire would and checks the workbook it writes. Each
 * test seeds database rows and stores some files through the file service. It then looks the job
 * up in Hangfire's recurring-job storage, resolves its class through the program's job activator
 * and awaits its method. Finally it reads "<folder>.xlsx" back and turns each row into one string.
 * The static ProgramShared.UseLocalFiles flag picks local or SharePoint storage; the deal-ticket
 * theory changes it, and Dispose sets it back to local.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Fast.Database.Models;
using Product = Fast.Database.Models.Product;
using Fast.Logic;
using Fast.Shared;
using Fast.Shared.Logic.FileService;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Fast.Tests;

/// <summary>
/// The document catalog jobs as Hangfire runs them: the recurring job the start registers, its
/// class made by the program's job activator, its method awaited. Each catalog is read back from
/// "&lt;folder&gt;.xlsx" through the file service, locally and on SharePoint (stubs/graph).
/// </summary>
[Collection("Database")]
public class CatalogJobTests : IDisposable
{
    /// <summary>
    /// These are the folders the jobs write under the content root. The constructor deletes each
    /// one that exists, so a file or catalog left by an earlier test cannot show up as a stored
    /// file and give a row a link.
    /// </summary>
    private static readonly string[] Folders = ["DealTickets", "InvoicesGas", "InvoicesCrude", "PaymentInstructions", "PipelineRates", "PipelineDiscounts", "SalesTaxExemptionCertificates"];
    private readonly DatabaseFixture fixture;
    private readonly string contentRoot;

    public CatalogJobTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        // Reset comes before the folders are cleared, so each test starts with an empty database
        // and no stored documents. Leftovers of either kind would change the expected rows.
        fixture.Reset();
        contentRoot = fixture.Factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
        foreach (var folder in Folders.Select(x => Path.Combine(contentRoot, x)).Where(Directory.Exists))
            Directory.Delete(folder, true);
    }

    /// <summary>
    /// UseLocalFiles is static, and the deal-ticket theory sets it to false for its SharePoint
    /// case. Resetting it after every test keeps that choice from carrying into the next test.
    /// </summary>
    public void Dispose() => ProgramShared.UseLocalFiles = true;

    /// <summary>
    /// A new file service is made on each call, rooted at the content root. The test therefore
    /// writes and reads the same folders the jobs do.
    /// </summary>
    private FileService Files() => new(new FileServiceConfig(contentRoot));

    /// <summary>
    /// Stores three arbitrary bytes. Only the file's presence matters, because a catalog row gets a
    /// link only when its on-disk file name has been stored.
    /// </summary>
    private Task Store(string folder, string name) => Files().WriteAllBytesAsync(folder, name, [1, 2, 3]);

    /// <summary>
    /// Single throws if the id is missing or registered twice. The method is invoked with no
    /// arguments and its result is cast to Task, so this works only for parameterless async job
    /// methods. The scope lives until the await ends, so scoped services last for the whole run.
    /// </summary>
    private async Task Run(string jobId)
    {
        var services = fixture.Factory.Services;
        using var connection = services.GetRequiredService<JobStorage>().GetConnection();
        var job = connection.GetRecurringJobs().Single(x => x.Id == jobId).Job;
        // The cast picks the BeginScope overload that takes a JobActivatorContext, so passing null
        // is not ambiguous.
        using var scope = services.GetRequiredService<JobActivator>().BeginScope((JobActivatorContext)null!);
        await (Task)job.Method.Invoke(scope.Resolve(job.Type), [])!;
    }

    /// <summary>The catalog's rows after the header: the cells' text joined by "|", then " -> link" where linked.</summary>
    private async Task<List<string>> Catalog(string folder)
    {
        using var doc = SpreadsheetDocument.Open(new MemoryStream(await Files().ReadAllBytesAsync(folder, folder + ".xlsx", useSharding: false)), false);
        var part = doc.WorkbookPart!.WorksheetParts.Single();
        // Every catalog must hold exactly one sheet, named after its folder, and exactly one table
        // on that sheet.
        Assert.Equal(folder, doc.WorkbookPart.Workbook.Descendants<Sheet>().Single().Name?.Value);
        Assert.Single(part.TableDefinitionParts);
        // Maps each hyperlinked cell reference to its target by following the hyperlink's
        // relationship id into the sheet part's hyperlink relationships.
        var links = part.Worksheet.Descendants<Hyperlink>().ToDictionary(x => x.Reference!.Value!,
            x => part.HyperlinkRelationships.Single(r => r.Id == x.Id).Uri.OriginalString);
        // Skip(1) drops the header row. Empty cells still produce text, so a row without a file
        // ends in "||". The link is looked up only on the row's last cell, the on-disk file name
        // column.
        return part.Worksheet.Descendants<Row>().Skip(1).Select(row =>
        {
            var cells = row.Elements<Cell>().ToList();
            var text = string.Join("|", cells.Select(c => OpenXmlHelper.GetCellValue(c, doc.WorkbookPart)));
            return links.TryGetValue(cells.Last().CellReference!.Value!, out var link) ? text + " -> " + link : text;
        }).ToList();
    }

    [Fact]
    public void Start_RegistersEveryRecurringJobDaily()
    {
        using var connection = fixture.Factory.Services.GetRequiredService<JobStorage>().GetConnection();
        var jobs = connection.GetRecurringJobs();
        // The ids are sorted before comparing, so the order of registration does not matter;
        // exactly these eight must exist.
        Assert.Equal(["Cme.DownloadPrices", "JobsHelper.CatalogPaymentInstruction", "JobsHelper.CreateCrudeInvoicesCatalog",
            "JobsHelper.CreateDealTicketsCatalog", "JobsHelper.CreateGasInvoicesCatalog", "JobsHelper.UpdatePipelineDiscounts",
            "JobsHelper.UpdatePipelineRates", "JobsHelper.UpdateSalesTaxExemptionCertificatesAsync"], jobs.Select(x => x.Id).Order());
        // Every job runs on Cron.Daily, and its id is the class name, a dot and the method name,
        // such as JobsHelper.CreateDealTicketsCatalog. Run relies on that id to find the job.
        Assert.All(jobs, x => Assert.Equal((Cron.Daily(), x.Id), (x.Cron, x.Job.Type.Name + "." + x.Job.Method.Name)));
    }

    /// <summary>
    /// Runs once with local files and once with SharePoint storage. The rows match in both cases;
    /// only the form of the link differs.
    /// </summary>
    [Theory, InlineData(true), InlineData(false)]
    public async Task DealTickets_OneRowPerConfirmationWithADealAndFile_LinkedWhereStored(bool local)
    {
        ProgramShared.UseLocalFiles = local;
        using (var db = fixture.Db())
        {
            var cp = new Counterparty { Name = "Acme" };
            var product = new Product { Name = "Gas", Category = new ProductCategoryType { Id = 1, Name = "Natural Gas" } };
            db.Deals.Add(new Deal { TicketNum = "GAS12345", TradingDate = new DateOnly(2025, 1, 2), Counterparty = cp, InternalEntity = new Counterparty { Name = "Us" }, Product = product });
            // These cover the filters. The first confirmation has a stored file, the second a file
            // that is never stored, the third no TicketFile, and the fourth a ticket with no deal.
            // Only the first two reach the catalog.
            db.DealConfirmations.AddRange(
                new DealConfirmation { TicketNum = "GAS12345", TicketDate = new DateOnly(2025, 1, 3), TicketFile = "a.docx", TicketFileNameOnDisk = "Confirm - GAS12345.docx" },
                new DealConfirmation { TicketNum = "GAS12345", TicketFile = "b.docx", TicketFileNameOnDisk = "Missing - GAS12345.docx" },
                new DealConfirmation { TicketNum = "GAS12345", TicketFileNameOnDisk = "NoTicketFile.docx" },
                new DealConfirmation { TicketNum = "GAS99999", TicketFile = "c.docx", TicketFileNameOnDisk = "NoDeal.docx" });
            db.SaveChanges();
        }
        await Store("DealTickets", "Confirm - GAS12345.docx");
        await Store("DealTickets", "NoDeal.docx");

        await Run("JobsHelper.CreateDealTicketsCatalog");

        var rows = await Catalog("DealTickets");
        Assert.Equal(2, rows.Count);
        // StartsWith is used because the link's form depends on the storage. Dates come back as
        // the numbers their cells hold.
        Assert.StartsWith("GAS12345|45659|Acme|Us|Gas|45660|a.docx|Confirm - GAS12345.docx -> ", rows[0]);
        var link = rows[0].Split(" -> ")[1];
        // Locally the link is relative to the catalog: ticket 12345 falls in the 12000-12999
        // subfolder. On SharePoint the link is a full URL ending in the same path, with the file
        // name escaped, so its spaces become %20.
        if (local)
            Assert.Equal("12000-12999/Confirm - GAS12345.docx", link);
        else
            Assert.EndsWith("/DealTickets/12000-12999/" + Uri.EscapeDataString("Confirm - GAS12345.docx"), link);
        // The second confirmation has no TicketDate, which leaves that column empty, and its file
        // was never stored, so its row has no link.
        Assert.Equal("GAS12345|45659|Acme|Us|Gas||b.docx|Missing - GAS12345.docx", rows[1]);
    }

    /// <summary>
    /// Gas and crude invoices go through the same checks; only the table the rows are added to
    /// differs.
    /// </summary>
    [Theory, InlineData("JobsHelper.CreateGasInvoicesCatalog", "InvoicesGas"), InlineData("JobsHelper.CreateCrudeInvoicesCatalog", "InvoicesCrude")]
    public async Task Invoices_EveryInvoiceRow_LinkedWhereStored(string jobId, string folder)
    {
        using (var db = fixture.Db())
        {
            Counterparty cp = new() { Name = "Acme" }, us = new() { Name = "Us" };
            var month = new DateOnly(2025, 2, 1);
            // G1 has file names and a stored file. G2 has neither, so its two file columns stay
            // empty and it gets no link.
            if (folder == "InvoicesGas")
                db.InvoiceGas.AddRange(new InvoiceGa { InvoiceNum = "G1", Month = month, Counterparty = cp, InternalEntity = us, FileNameOriginal = "g1.pdf", FileNameOnDisk = "ab000000-0000-4000-8000-000000000001.pdf" },
                    new InvoiceGa { InvoiceNum = "G2", Month = month, Counterparty = cp, InternalEntity = us });
            else
                db.InvoiceCrudes.AddRange(new InvoiceCrude { InvoiceNum = "G1", Month = month, Counterparty = cp, InternalEntity = us, FileNameOriginal = "g1.pdf", FileNameOnDisk = "ab000000-0000-4000-8000-000000000001.pdf" },
                    new InvoiceCrude { InvoiceNum = "G2", Month = month, Counterparty = cp, InternalEntity = us });
            db.SaveChanges();
        }
        await Store(folder, "ab000000-0000-4000-8000-000000000001.pdf");

        await Run(jobId);

        // The GUID-named file is linked under a subfolder made of its first two characters, "ab/".
        // The rows are sorted with Order() because the catalog's row order is not checked.
        Assert.Equal(["G1|45689|Acme|Us|g1.pdf|ab000000-0000-4000-8000-000000000001.pdf -> ab/ab000000-0000-4000-8000-000000000001.pdf", "G2|45689|Acme|Us||"],
            (await Catalog(folder)).Order());
    }

    [Fact]
    public async Task PaymentInstructions_OneRowPerDocument_EvenWithoutItsInstruction()
    {
        using (var db = fixture.Db())
        {
            var pi = new PaymentInstruction { Counterparty = new Counterparty { Name = "Acme" }, AccountHolder = "Holder", EffectiveDate = new DateOnly(2025, 1, 2), BankName = "Bank",
                BankCity = "Houston", BankState = new State { Name = "Texas" }, BankWireNum = "W1", BankAchNum = "A1", AccountNum = "N1", SwiftCode = "S1", FurtherCreditTo = "F", FurtherCreditAccountNum = "FN" };
            db.PaymentInstructions.Add(pi);
            // Saving first assigns pi.Id, which the documents then refer to.
            db.SaveChanges();
            // The second document points at instruction 999, which does not exist. It still gets a
            // row, with all twelve instruction columns empty.
            db.PaymentInstructionDocs.AddRange(new PaymentInstructionDoc { PaymentInstructionId = pi.Id, FileNameOriginal = "wire.pdf", FileNameOnDisk = "wire.pdf" },
                new PaymentInstructionDoc { PaymentInstructionId = 999, FileNameOriginal = "old.pdf", FileNameOnDisk = "old.pdf" });
            db.SaveChanges();
        }
        await Store("PaymentInstructions", "wire.pdf");

        await Run("JobsHelper.CatalogPaymentInstruction");

        // old.pdf was never stored, so only wire.pdf has a link, and that link is the bare file
        // name.
        Assert.Equal(["||||||||||||old.pdf|old.pdf", "Acme|Holder|45659|Bank|Houston|Texas|W1|A1|N1|S1|F|FN|wire.pdf|wire.pdf -> wire.pdf"], (await Catalog("PaymentInstructions")).Order());
    }

    [Fact]
    public async Task PipelineRatesAndDiscounts_OneRowPerDocument_EvenWithoutItsRate()
    {
        using (var db = fixture.Db())
        {
            var schedule = new RateSchedule { Name = "FT", Pipeline = new Pipeline { Name = "Pipe" }, ContractTypeNavigation = new ContractType { Name = "Firm" } };
            var type = new PipelineTariffType { Name = "Commodity" };
            var tariff = new PipelineTariff { RateSchedule = schedule, TariffType = type, EffectiveDate = new DateOnly(2025, 1, 2), TariffRate = 0.25, ApplicationRule = new ApplicationRule { Name = "Rule" } };
            var discount = new PipelineRateDiscounted { RateSchedule = schedule, TariffType = type, EffectiveDate = new DateOnly(2025, 1, 2), EndDate = new DateOnly(2025, 1, 3), Rate = 0.5 };
            db.AddRange(tariff, discount);
            // Saving first gives the tariff and the discount ids before the documents refer to
            // them.
            db.SaveChanges();
            // Each document type gets one row tied to a real tariff or discount and one tied to id
            // 999, which matches none.
            db.AddRange(new PipeRateDoc { PipelineTariffId = tariff.Id, FileNameOriginal = "r.pdf", FileNameOnDisk = "rate.pdf" }, new PipeRateDoc { PipelineTariffId = 999, FileNameOriginal = "x.pdf", FileNameOnDisk = "x.pdf" },
                new PipeDiscountDoc { PipelineRateDiscountedId = discount.Id, FileNameOriginal = "d.pdf", FileNameOnDisk = "disc.pdf" }, new PipeDiscountDoc { PipelineRateDiscountedId = 999, FileNameOriginal = "y.pdf", FileNameOnDisk = "y.pdf" });
            db.SaveChanges();
        }
        await Store("PipelineRates", "rate.pdf");
        await Store("PipelineDiscounts", "disc.pdf");

        // Each of the two jobs writes its own folder's catalog, so both must run before either is
        // read.
        await Run("JobsHelper.UpdatePipelineRates");
        await Run("JobsHelper.UpdatePipelineDiscounts");

        // Orphan rows keep seven empty columns, the same count as the tariff's or the discount's
        // own values, and they stay unlinked because x.pdf and y.pdf were never stored.
        Assert.Equal(["|||||||x.pdf|x.pdf", "FT|Pipe|Firm|Commodity|45659|0.25|Rule|r.pdf|rate.pdf -> rate.pdf"], (await Catalog("PipelineRates")).Order());
        Assert.Equal(["|||||||y.pdf|y.pdf", "FT|Pipe|Firm|Commodity|45659|45660|0.5|d.pdf|disc.pdf -> disc.pdf"], (await Catalog("PipelineDiscounts")).Order());
    }

    [Fact]
    public async Task SalesTaxExemptionCertificates_OneRowPerDocument_EvenWithoutItsExemption()
    {
        using (var db = fixture.Db())
        {
            var exemption = new SalesTaxExemption { Company = new Counterparty { Name = "Acme" }, State = new State { Name = "Texas" }, EffectiveDate = new DateOnly(2025, 1, 2) };
            db.Add(exemption);
            db.SaveChanges();
            db.AddRange(new SalesTaxExemptionDoc { SalesTaxExemptionId = exemption.Id, FileNameOriginal = "c.pdf", FileNameOnDisk = "cert.pdf" },
                new SalesTaxExemptionDoc { SalesTaxExemptionId = 999, FileNameOriginal = "o.pdf", FileNameOnDisk = "orphan.pdf" });
            db.SaveChanges();
        }
        await Store("SalesTaxExemptionCertificates", "orphan.pdf");

        await Run("JobsHelper.UpdateSalesTaxExemptionCertificatesAsync");

        // Here only the orphan's file is stored. The orphan row is therefore linked, while the
        // Acme row, whose cert.pdf was never stored, is not; its fourth column stays empty.
        Assert.Equal(["||||o.pdf|orphan.pdf -> orphan.pdf", "Acme|Texas|45659||c.pdf|cert.pdf"], (await Catalog("SalesTaxExemptionCertificates")).Order());
    }
}
