using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Fast.Logic
{
    public partial class OpenXmlHelper
    {
        /// <summary>
        /// Filling function (BULK) with XLSX template/formula preservation for reports
        /// </summary>
        public static List<TemplateFormulaInfo> FillSheetForReport<T>(SpreadsheetDocument doc, string sheetName, List<T> data)
        {
            var stopwatch = Stopwatch.StartNew();
            
            // Step 1: Save existing template formulas before clearing
            var templateFormulas = GetTemplateFormulaInfo(doc, sheetName);
            
            // Step 2: Clear existing data (preserve headers)
            ClearSheet(doc, sheetName);
            
            // Step 3: Write new data via BULK OpenXML
            FillSheet(doc, sheetName, data);
            
            return templateFormulas;
        }

        /// <summary>
        /// Filling function (BULK) from a DataTable with XLSX template/formula preservation for reports
        /// </summary>
        public static List<TemplateFormulaInfo> FillSheetForReport(SpreadsheetDocument doc, string sheetName, DataTable data)
        {
            var stopwatch = Stopwatch.StartNew();

            // Step 1: Save existing template formulas before clearing
            var templateFormulas = GetTemplateFormulaInfo(doc, sheetName);

            // Step 2: Clear existing data (preserve headers)
            ClearSheet(doc, sheetName);

            // Step 3: Write new data via BULK OpenXML
            FillSheet(doc, sheetName, data);

            return templateFormulas;
        }

        /// <summary>
        /// Post-processing for reports: filters, totals, proper cell types.
        /// Call after FillSheetForReport with actual data count.
        /// </summary>
        public static void PostProcessingForReport(SpreadsheetDocument doc, string sheetName, List<TemplateFormulaInfo> templateFormulas, int dataRowCount, bool freezeFirstRow = true)
        {
            // The Stopwatch is used for profiling purposes
            var stopwatch = Stopwatch.StartNew();
            
            var worksheetPart = GetOrCreateWorksheetPart(doc, sheetName);
            var sheetData = EnsureSheetDataExists(worksheetPart);

            // Step 0: Apply template formulas (append after existing formulas)
            ApplyTemplateFormulas(sheetData, templateFormulas, dataRowCount);

            var worksheet = worksheetPart.Worksheet;
            
            // Step 1: Freeze first row (optional)
            if (freezeFirstRow)
            {
                FreezeFirstRow(worksheet);
            }
            
            // Step 2: Auto-fit columns
            AutoFitColumns(worksheet, doc.WorkbookPart);

            // Step 3: Create named range (for dynamic table binding)
            CreateNamedRange(doc, sheetName);

            // Step 4: Synchronize Table definitions with actual data
            SynchronizeTableDefinitionsOnSheet(doc, sheetName);

            // Step 5: Workbook settings for recalculation
            EnableRefreshAllOnOpen(doc);
            // Cached values in the template are stale after new data is written. Forcing a full
            // recalculation on load, and removing the calculation chain below, keeps old results
            // from showing and keeps a stale chain from pointing at cleared cells.
            SetFullCalculationOnLoad(doc);
            
            // Step 6: Remove calculation chain
            RemoveCalculationChain(doc);
        }

        public static MemoryStream GetExportFileStream<T>(List<T>? items, List<string>? columnNames = null)
        {
            // A null list becomes an empty one, so the export still has headers and an empty row
            // 2.
            items = items?.ToList() ?? new List<T>();

            // Memory Stream
            var stream = new MemoryStream();

            // OpenXML + Save to Memory
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook, autoSave: true))
            {
                // Initialize universal style table ONCE at creation
                InitializeUniversalStylesheet(doc);

                const string sheetName = "Sheet1";
                var worksheet = AddEmptySheet(doc, sheetName);

                FillSheet(doc, sheetName, items, columnNames);
                FreezeFirstRow(worksheet);
                // The table is added after filling, so it covers the header row and all written
                // data rows.
                AddTableToSheet(doc, sheetName);
                AutoFitColumns(worksheet, doc.WorkbookPart);

                // Finalize: save all changes before exiting the using block
                SaveAllChanges(doc);
            }

            // The stream is rewound after the document is disposed and flushed, so callers read
            // from the start.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        public static void FillSheet<T>(SpreadsheetDocument doc, string sheetName, IEnumerable<T> data, IEnumerable<string>? columnNames = null)
        {
            // The Stopwatch is used for profiling purposes
            var stopwatch = Stopwatch.StartNew();

            var worksheetPart = GetOrCreateWorksheetPart(doc, sheetName);

            // Use caching for SharedStringTable to avoid O(n) search cost for each string
            var sstPart = doc.WorkbookPart!.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            if (sstPart is null)
            {
                sstPart = doc.WorkbookPart!.AddNewPart<SharedStringTablePart>();
                sstPart.SharedStringTable = new SharedStringTable();
            }
            var sstCache = new SharedStringCache(sstPart.SharedStringTable!);

            var sheetData = EnsureSheetDataExists(worksheetPart);

            // choose columns for export
            var stringsToRemove = new List<string> { "_id", "_ids", "_id_2", "ID", "IDs", "Id", "Ids", "ReceiptTransports" };

            var allItemProps = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance) ?? Array.Empty<PropertyInfo>();

            PropertyInfo[] properties;
            if (columnNames != null)
            {
                // Names with no matching property are dropped without error, and the given order
                // sets the column order when the sheet has no header row.
                properties = columnNames
                    .Select(name => allItemProps.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    .Where(p => p != null)
                    .ToArray()!;
            }
            else
            {
                properties = allItemProps
                    .Where(p => !stringsToRemove.Any(suffix => p.Name.EndsWith(suffix, StringComparison.Ordinal)))
                    .ToArray();
            }

            // We ignore the capitalization of the properties of an object and take the value from the mapping (the object of type T)
            var propertiesDictionary = properties.ToDictionary(
                p =>
                {
                    var dva = p.GetCustomAttribute<DisplayAttribute>();
                    return string.IsNullOrWhiteSpace(dva?.Name) ? Util.String.GetColDisplayName(p) : dva.Name!;
                },
                p => p,
                StringComparer.OrdinalIgnoreCase);

            // Header and preserving the width of the columns in the template! -> The header should not be rebuilt and added again if it already exists!
            var existingHeaderRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == 1);
            List<HeaderInfo> headers = new();
            uint currentRow;
            if (existingHeaderRow is null)
            {
                // If the header row does not exist, create a default row
                existingHeaderRow = new Row { RowIndex = 1 };
                int currentColIndex = 1;
                foreach (var prop in properties)
                {
                    // Get DisplayAttribute, fallback to GetColDisplayName if no Display attribute
                    var dva = prop.GetCustomAttribute<DisplayAttribute>();
                    var displayName = !string.IsNullOrWhiteSpace(dva?.Name) ? dva.Name! : Util.String.GetColDisplayName(prop);
                    var cellRef = GetColumnName(currentColIndex);
                    var headerCell = new Cell
                    {
                        CellReference = cellRef + "1",
                        DataType = CellValues.String,
                        CellValue = new CellValue(displayName)
                    };
                    existingHeaderRow.Append(headerCell);
                    headers.Add(new HeaderInfo { Name = displayName, ColumnIndex = currentColIndex });
                    currentColIndex++;
                }
                // The header row is inserted first so it comes before any existing data rows in
                // SheetData.
                sheetData.InsertAt(existingHeaderRow, 0);
            }
            else
            {
                // If the header row exists, check for missing columns and add only them
                var existingHeaders = new HashSet<string>(existingHeaderRow.Elements<Cell>().Select(cell => GetCellValue(cell, doc.WorkbookPart) ?? ""), StringComparer.OrdinalIgnoreCase);
                // The column right of the rightmost header cell, so gaps in the header are skipped
                int lastColIndex = existingHeaderRow.Elements<Cell>().Select(c => GetColumnIndex(c.CellReference?.Value ?? "")).DefaultIfEmpty(0).Max() + 1;
                var missingColumns = properties.Where(prop => {
                    var dva = prop.GetCustomAttribute<DisplayAttribute>();
                    var displayName = !string.IsNullOrWhiteSpace(dva?.Name) ? dva.Name! : Util.String.GetColDisplayName(prop);
                    return !existingHeaders.Contains(displayName);
                }).ToList();
                
                foreach (var prop in missingColumns)
                {
                    var dva = prop.GetCustomAttribute<DisplayAttribute>();
                    var displayName = !string.IsNullOrWhiteSpace(dva?.Name) ? dva.Name! : Util.String.GetColDisplayName(prop);
                    var cellRef = GetColumnName(lastColIndex);
                    var newHeaderCell = new Cell
                    {
                        CellReference = cellRef + "1",
                        DataType = CellValues.String,
                        CellValue = new CellValue(displayName)
                    };
                    existingHeaderRow.Append(newHeaderCell);
                    lastColIndex++;
                }
                headers.Clear();
                // Update the headers list with actual header cells info (including style index if present)
                foreach (var cell in existingHeaderRow.Elements<Cell>())
                {
                    headers.Add(new HeaderInfo
                    {
                        Name = GetCellValue(cell, doc.WorkbookPart) ?? "",
                        ColumnIndex = GetColumnIndex(cell.CellReference?.Value ?? ""),
                        StyleIndex = cell.StyleIndex?.Value ?? 0
                    });
                }
            }

            currentRow = 2;

            // Count() may enumerate a lazy sequence, and the loop below enumerates it again. A
            // source that can only be read once would arrive empty at the loop.
            if (data.Count() == 0)
            {
                // If there's no data, just append an empty row to keep structure
                var emptyRow = new Row { RowIndex = currentRow };
                sheetData.Append(emptyRow);
                SetGeneralColumnFormats(doc, sheetData, headers); // Set formats even with no data
                return; // Exit early since there's no data to process
            }
            
            //claim rows
            var rows = new List<Row>(data.Count());

            foreach (var item in data)
            {
                var row = new Row { RowIndex = currentRow };

                var cells = new List<Cell>(headers.Count);

                foreach (var header in headers)
                {
                    var columnLetter = GetColumnName(header.ColumnIndex);
                    // Lookup is by header text, case-insensitive. A template header with no
                    // matching property still gets an empty cell carrying that column's style, so
                    // the row stays formatted across the full width.
                    if (propertiesDictionary.TryGetValue(header.Name, out var prop))
                    {
                        var value = prop.GetValue(item);
                        var cell = CreateCell(columnLetter, currentRow, value, sstCache, header.StyleIndex);
                        cells.Add(cell);
                    }
                    else
                    {
                        // If column not found in data, create empty cell preserving style
                        var cell = new Cell
                        {
                            CellReference = columnLetter + currentRow.ToString(),
                            StyleIndex = header.StyleIndex
                        };
                        cells.Add(cell);
                    }
                }
                row.Append(cells);
                rows.Add(row);
                currentRow++;
            }
            sheetData.Append(rows);

            // we write out SharedStringTable once
            sstCache.Save();


            // 2. Post-process number and date formats by header (after SSTable is shifted)
            var explicitFormatHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in properties)
            {
                var dva = prop.GetCustomAttribute<DisplayAttribute>();

                if (!string.IsNullOrWhiteSpace(dva?.Description))
                {
                    // Expect the format as the fourth comma-separated part of the description
                    var parts = dva.Description!.Split(',', StringSplitOptions.None);
                    if (parts.Length >= 4)
                    {
                        var format = parts[3];
                        var numberFormat = "";

                        try
                        {
                            numberFormat = ConvertKendoNumberFormatToExcelNumberFormat(format);
                            var displayName = !string.IsNullOrWhiteSpace(dva!.Name) ? dva.Name! : Util.String.GetColDisplayName(prop);
                            ApplyColumnFormatByHeader(doc, sheetData, headers, displayName, numberFormat, exactMatch: true);
                            explicitFormatHeaders.Add(displayName);
                        }
                        catch
                        {
                            // Ignore number format conversion errors
                        }
                    }
                }
            }
            
            // Apply date formats to ALL remaining columns that don't have explicit format
            SetGeneralColumnFormats(doc, sheetData, headers.Where(h => !explicitFormatHeaders.Contains(h.Name)).ToList());
        }

        // Overload to fill from DataTable with column names from header row
        public static void FillSheet(SpreadsheetDocument doc, string sheetName, DataTable data, IEnumerable<string>? columnNames = null)
        {
            // The Stopwatch is used for profiling purposes
            var stopwatch = Stopwatch.StartNew();
            
            if (data.Columns.Count == 0) return;

            var worksheetPart = GetOrCreateWorksheetPart(doc, sheetName);

            // Use caching for SharedStringTable
            var sstPart = doc.WorkbookPart!.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            if (sstPart is null)
            {
                sstPart = doc.WorkbookPart!.AddNewPart<SharedStringTablePart>();
                sstPart.SharedStringTable = new SharedStringTable();
            }
            var sstCache = new SharedStringCache(sstPart.SharedStringTable!);

            var sheetData = EnsureSheetDataExists(worksheetPart);

            // Determine columns to write (selected by names or all columns)
            var dataColumns = columnNames != null
                ? columnNames.Where(n => data.Columns.Contains(n)).Select(n => data.Columns[n]!).ToList()
                : data.Columns.Cast<DataColumn>().ToList();

            // Header and preserving the width of the columns in the template! -> The header should not be rebuilt and added again if it already exists!
            var existingHeaderRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == 1);
            List<HeaderInfo> headers = new();
            uint currentRow;
            if (existingHeaderRow is null)
            {
                // If the header row does not exist, create a default row
                existingHeaderRow = new Row { RowIndex = 1 };
                int currentColIndex = 1;
                foreach (var col in dataColumns)
                {
                    var displayName = col.ColumnName;
                    var cellRef = GetColumnName(currentColIndex);
                    var headerCell = new Cell
                    {
                        CellReference = cellRef + "1",
                        DataType = CellValues.String,
                        CellValue = new CellValue(displayName)
                    };
                    existingHeaderRow.Append(headerCell);
                    headers.Add(new HeaderInfo { Name = displayName, ColumnIndex = currentColIndex });
                    currentColIndex++;
                }
                sheetData.InsertAt(existingHeaderRow, 0);
            }
            else
            {
                // If the header row exists, check for missing columns and add only them
                var existingHeaderNames = new HashSet<string>(
                    existingHeaderRow.Elements<Cell>().Select(cell => GetCellValue(cell, doc.WorkbookPart) ?? ""),
                    StringComparer.OrdinalIgnoreCase);
                // The column right of the rightmost header cell, so gaps in the header are skipped
                int lastColIndex = existingHeaderRow.Elements<Cell>().Select(c => GetColumnIndex(c.CellReference?.Value ?? "")).DefaultIfEmpty(0).Max() + 1;
                var missingColumns = dataColumns
                    .Where(col => !existingHeaderNames.Contains(col.ColumnName))
                    .Select(col => col.ColumnName)
                    .ToList();

                foreach (var name in missingColumns)
                {
                    var cellRef = GetColumnName(lastColIndex);
                    var newHeaderCell = new Cell
                    {
                        CellReference = cellRef + "1",
                        DataType = CellValues.String,
                        CellValue = new CellValue(name)
                    };
                    existingHeaderRow.Append(newHeaderCell);
                    lastColIndex++;
                }

                headers.Clear();
                foreach (var cell in existingHeaderRow.Elements<Cell>())
                {
                    headers.Add(new HeaderInfo
                    {
                        Name = GetCellValue(cell, doc.WorkbookPart) ?? "",
                        ColumnIndex = GetColumnIndex(cell.CellReference?.Value ?? ""),
                        StyleIndex = cell.StyleIndex?.Value ?? 0
                    });
                }
            }

            currentRow = 2;

            if (data.Rows.Count == 0)
            {
                var emptyRow = new Row { RowIndex = currentRow };
                sheetData.Append(emptyRow);
                SetGeneralColumnFormats(doc, sheetData, headers); // Set formats even with no data
                return;
            }

            var rows = new List<Row>(data.Rows.Count);

            foreach (DataRow dataRow in data.Rows)
            {
                var row = new Row { RowIndex = currentRow };

                var cells = new List<Cell>(headers.Count);

                foreach (var header in headers)
                {
                    var columnLetter = GetColumnName(header.ColumnIndex);
                    // This is a linear search per cell, so the cost is rows × headers × selected
                    // columns. A template header with no matching DataColumn yields null and gets
                    // an empty styled cell.
                    var dataColumn = dataColumns.FirstOrDefault(c => c.ColumnName.Equals(header.Name, StringComparison.OrdinalIgnoreCase));
                    object? value = (dataColumn != null && !dataRow.IsNull(dataColumn)) ? dataRow[dataColumn] : null;
                    var cell = CreateCell(columnLetter, currentRow, value, sstCache, header.StyleIndex);
                    cells.Add(cell);
                }
                row.Append(cells);
                rows.Add(row);
                currentRow++;
            }
            sheetData.Append(rows);

            // we write out SharedStringTable once
            sstCache.Save();

            // Apply date formats to ALL remaining columns that don't have explicit format
            SetGeneralColumnFormats(doc, sheetData, headers);
        }

        public static WorkbookPart GetOrCreateWorkbookPart(SpreadsheetDocument doc)
        {
            var workbookPart = doc.WorkbookPart;
            if (workbookPart is null)
            {
                workbookPart = doc.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                workbookPart.Workbook.Append(new Sheets());
            }
            return workbookPart;
        }

        public static WorksheetPart GetOrCreateWorksheetPart(SpreadsheetDocument doc, string sheetName)
        {
            var existingSheetPart = GetWorksheetPartByName(doc, sheetName);
            if (existingSheetPart != null)
                return existingSheetPart;

            var workbookPart = doc.WorkbookPart!;
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData());
            // Sheets is created if missing, so a workbook part without a sheet list can still take
            // a new sheet.
            var sheets = workbookPart.Workbook.Sheets ?? workbookPart.Workbook.AppendChild(new Sheets());
            // The new SheetId is the highest existing id + 1. It is not a count, so with ids 1 and
            // 3 the new sheet gets 4, avoiding any clash after deletions.
            uint sheetId = sheets.Elements<Sheet>().Select(s => (uint)s.SheetId!).DefaultIfEmpty(0u).Max() + 1;
            var sheet = new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = sheetId,
                Name = sheetName
            };
            sheets.Append(sheet);
            return worksheetPart;
        }
    }
}
