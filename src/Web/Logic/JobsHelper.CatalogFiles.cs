/*
 * Builds a spreadsheet catalog of the stored sales tax exemption certificate files and saves it
 * into the same document folder as the files. A query collects one row per exemption document with
 * its exemption's company, state and dates, and FillSheet writes those rows to a sheet named after
 * the folder. UpdateInvoiceUrlsAsync then links each non-blank cell in the last column to its
 * stored file, and adds a table, a frozen header row and fitted widths. Links are built from local
 * files when ProgramShared.UseLocalFiles is set, or otherwise from web URLs that the file service
 * reports once per catalog.
 */
using Fast.Database.Models;
using Fast.Logic;
using Fast.Shared;
using Microsoft.EntityFrameworkCore;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Fast.Web.Logic;

public partial class JobsHelper
{
    public async Task UpdateSalesTaxExemptionCertificatesAsync()
    {
        await using MyDbContext context  = ProgramShared.CreateContext(false);
        string                  filename = "SalesTaxExemptionCertificates";
        // The left join keeps documents that have no matching exemption record, so every document
        // on record gets a catalog row.
        var rows = await (
            from sted in context.SalesTaxExemptionDocs
            join ste in context.SalesTaxExemptions on sted.SalesTaxExemptionId equals ste.Id into j1
            from ste in j1.DefaultIfEmpty()
            select new
                   {
                       // Property order sets column order. FileNameOnDisk must stay last, because
                       // only the last used column is turned into links.
                       Company = ste.Company.Name,
                       State = ste.State.Name,
                       ste.EffectiveDate,
                       ste.ExpirationDate,
                       sted.FileNameOriginal,
                       sted.FileNameOnDisk
                   })
           .AsNoTracking()
           .ToListAsync();

        await CreateCatalogAsync(filename, rows);
    }

    /// <summary>
    /// Writes the rows to a new workbook, one row each with the file name column last, adds the
    /// links, table, frozen header and column widths, and saves it as "&lt;folder&gt;.xlsx" unsharded
    /// at the root of that document folder, where the relative links resolve.
    /// </summary>
    private async Task CreateCatalogAsync<T>(string documentFolderName, List<T> rows)
    {
        // The stream outlives the using block below: disposing the document writes the package
        // into it before ToArray reads the bytes.
        using var stream = new MemoryStream();
        using (var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            OpenXmlHelper.InitializeUniversalStylesheet(doc);
            OpenXmlHelper.AddEmptySheet(doc, documentFolderName);
            OpenXmlHelper.FillSheet(doc, documentFolderName, rows);
            // The sheet and the folder share one name, so the lookup inside finds the sheet that
            // was just added and filled.
            await UpdateInvoiceUrlsAsync(doc, documentFolderName, documentFolderName);
            OpenXmlHelper.SaveAllChanges(doc);
        }
        // Without sharding the workbook sits at the folder root, where relative links of the form
        // "shard/file" resolve.
        await fileService.WriteAllBytesAsync(documentFolderName, documentFolderName + ".xlsx", stream.ToArray(), useSharding: false);
    }

    /// <summary>
    /// The web URL of each file in the document folder and its shard folders, by file name; the
    /// first one listed wins where a name repeats.
    /// </summary>
    private async Task<Dictionary<string, string>?> GetCatalogFileUrlsAsync(string documentFolderName)
    {
        // Keys compare ignoring case, so a cell holding "A.PDF" still finds a stored "a.pdf".
        var urls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in await fileService.GetFilesWithInfoAsync(documentFolderName, recursive: true))
            if (!string.IsNullOrEmpty(file.WebUrl))
                urls.TryAdd(file.Name, file.WebUrl);
        return urls;
    }

    private static WorksheetPart? GetWorksheetPartByName(SpreadsheetDocument doc, string sheetName)
    {
        var sheet = doc.WorkbookPart?.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == sheetName);
        // Returns null when no sheet has that name or the sheet carries no relationship id. The
        // caller then leaves the workbook unchanged.
        return sheet?.Id?.Value is string id ? (WorksheetPart)doc.WorkbookPart!.GetPartById(id) : null;
    }

    /// <summary>
    /// Turns every missing cell, part or value into "", so the caller needs only a single blank
    /// check.
    /// </summary>
    private static string GetCellValue(Cell? cell, WorkbookPart? workbookPart) =>
        cell is null || workbookPart is null ? "" : OpenXmlHelper.GetCellValue(cell, workbookPart) ?? "";

    private async Task UpdateInvoiceUrlsAsync(SpreadsheetDocument doc, string sheetName, string documentFolderName)
    {
        var sheet = GetWorksheetPartByName(doc, sheetName);
        if (sheet is null)
        {
            return;
        }

        var wsheet = sheet.Worksheet;

        var sheetData = wsheet.GetFirstChild<SheetData>();
        if (sheetData is null)
        {
            return;
        }

        // Highest row number in use. A row without RowIndex falls back to the largest row found in
        // its cell references; a header plus three data rows gives 4.
        var rowAmt = sheetData.Elements<Row>().Max(r => r.RowIndex?.Value is not null
                                                       ? (int)r.RowIndex.Value
                                                       : (int)(r.Elements<Cell>().Max(c => c.CellReference?.Value is not null
                                                                                               ? OpenXmlHelper.GetRowAndColumn(c.CellReference).row
                                                                                               : 0u)));
        // Highest column number over all cells, or 0 when there are none; six properties fill
        // columns A to F and give 6.
        var colAmt = sheetData.Elements<Row>().SelectMany(r => r.Elements<Cell>()).Select(c =>
                                                                  {
                                                                      if (c.CellReference?.Value is null)
                                                                      {
                                                                          return 0;
                                                                      }
                                                                      var (_, column) = OpenXmlHelper.GetRowAndColumn(c.CellReference);
                                                                      return (int)column;
                                                                  }).DefaultIfEmpty(0)
                                                              .Max();
        // Bails out before the table and freeze steps when the sheet has no usable rows or
        // columns.
        if (rowAmt < 1 || colAmt < 1)
        {
            return;
        }

#pragma warning disable CA1508
        Dictionary<string, string>? osUrls = null;
#pragma warning restore CA1508
        // Remote URLs are gathered once for the whole folder rather than looked up row by row.
        if (!ProgramShared.UseLocalFiles)
        {
            osUrls = await GetCatalogFileUrlsAsync(documentFolderName);
        }

        var hyperlinkInfos = new List<(string cellRef, string url)>();
        // Starts at row 2 so the header row is never linked.
        for (var row = 2u; row <= rowAmt; ++row)
        {
            // The last column holds the file name, so with six columns and row 3 this is the
            // reference for F3.
            var    cellRef = OpenXmlHelper.GetColumnName(colAmt) + row;
            var    rowNode = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == row);
            var    cell    = rowNode?.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == cellRef);
            string cellValue = GetCellValue(cell, doc.WorkbookPart);
            if (!string.IsNullOrWhiteSpace(cellValue))
            {
                string? url = null;
                if (ProgramShared.UseLocalFiles)
                {
                    // The indexer throws if the folder has no registered local path. The file is
                    // expected under root/shard/name, and the link is stored relative to the
                    // workbook.
                    string rootFolder      = documentFolderNamesAndPaths[documentFolderName];
                    string shard           = fileService.GetShardFolderName(cellValue);
                    string fullPathOnLocal = Path.Combine(rootFolder, shard, cellValue);
                    if (File.Exists(fullPathOnLocal))
                    {
                        url = Path.Join(shard, cellValue);
                    }
                }
                else
                {
                    if (osUrls is not null && osUrls.TryGetValue(cellValue, out string? value) && !string.IsNullOrEmpty(value))
                    {
                        url = value;
                    }
                }

                // Names with no matching file stay plain text.
                if (!string.IsNullOrEmpty(url))
                {
                    hyperlinkInfos.Add(new(cellRef, url));
                }
            }
        }

        if (hyperlinkInfos.Count > 0)
        {
            var hyperlinks = new Hyperlinks();
            foreach ((string cellRef, string url) in hyperlinkInfos)
            {
                // Each link becomes an external relationship of the sheet part, and the Hyperlink
                // element points to it by relationship id.
                var relationshipId = sheet.AddHyperlinkRelationship(new(url, UriKind.RelativeOrAbsolute), true);
                hyperlinks.Append(new Hyperlink
                                  {
                                      Reference = cellRef,
                                      Id        = relationshipId.Id
                                  });
            }

            // The hyperlinks element is placed after the cell data, because the worksheet schema
            // requires it to follow sheetData.
            var existingSheetData = wsheet.GetFirstChild<SheetData>();
            if (existingSheetData is not null)
            {
                wsheet.InsertAfter(hyperlinks, existingSheetData);
            }
            else
            {
                wsheet.Append(hyperlinks);
            }
        }

        // Runs whether or not any links were found, so every catalog gets its table, frozen header
        // and widths.
        OpenXmlHelper.AddTableToSheet(doc, sheetName);
        OpenXmlHelper.FreezeFirstRow(wsheet);
        OpenXmlHelper.AutoFitColumns(wsheet, doc.WorkbookPart);
    }
}
