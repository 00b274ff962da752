/*
 * Helpers that edit Open XML spreadsheet documents. They find or add the styles part, make the
 * workbook recalculate fully on load, and drop the calculation chain, either through the package
 * API or by deleting the zip entry from a raw stream. They also stamp date and number formats onto
 * data cells in columns whose header matches some text, map a fixed set of format strings to Excel
 * format codes, read and write cell values with shared-string handling, and clear a sheet below
 * its header. Column formatting works through the stylesheet: a NumberingFormat is found or added,
 * a CellFormat that points at it is found or added, and that CellFormat's position becomes the
 * StyleIndex of each matching cell.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Globalization;
using System.Diagnostics;
using System.IO.Compression;

namespace Fast.Logic
{
    public partial class OpenXmlHelper
    {
        public static WorkbookStylesPart GetOrCreateStylesPart(SpreadsheetDocument doc)
        {
            WorkbookPart wbPart = GetOrCreateWorkbookPart(doc);


            // Takes the first existing styles part, or adds an empty one; callers must check
            // Stylesheet before use, because a newly added part has none.
            WorkbookStylesPart stylesPart = wbPart.GetPartsOfType<WorkbookStylesPart>().FirstOrDefault()
                ?? wbPart.AddNewPart<WorkbookStylesPart>();

            return stylesPart;
        }

        public static void SetFullCalculationOnLoad(SpreadsheetDocument doc)
        {
            // Does nothing when the document has no workbook part or workbook, so no
            // CalculationProperties element is created for an empty package.
            var workbookPart = doc.WorkbookPart;
            var workbook = workbookPart?.Workbook;
            if (workbook == null)
                return;

            CalculationProperties calcProps = workbook.Elements<CalculationProperties>().FirstOrDefault();
            if (calcProps == null)
            {
                calcProps = new CalculationProperties();
                // Set through the property, so it takes its schema place before later elements.
                workbook.CalculationProperties = calcProps;
            }
            // Set on existing properties too, so a workbook that already had calcPr is still
            // recalculated in full when opened.
            calcProps.FullCalculationOnLoad = true;
        }
        /// <summary>
        /// Works on the raw package bytes rather than a SpreadsheetDocument. leaveOpen is true, so
        /// the caller's stream stays usable, and disposing the archive writes the change back into
        /// it.
        /// </summary>
        public static void RemoveCalculationChain(MemoryStream stream)
        {
            // Remove the calculation chain part using ZipArchive
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                var calcChainEntry = archive.GetEntry("xl/calcChain.xml");
                // A missing entry gives null, so a package without a calculation chain is left
                // unchanged.
                calcChainEntry?.Delete();
            }
        }
        /// <summary>
        /// Package-level variant: deleting the part through the workbook part also removes the
        /// workbook's relationship to it. Does nothing if either part is absent.
        /// </summary>
        public static void RemoveCalculationChain(SpreadsheetDocument doc)
        {
            var workbookPart = doc.WorkbookPart;
            if (workbookPart == null)
                return;

            var calcChainPart = workbookPart.CalculationChainPart;
            if (calcChainPart != null)
            {
                workbookPart.DeletePart(calcChainPart);
            }
        }
        /// <summary>
        /// Matching is by substring, and calls run in order, so a later call overwrites an earlier
        /// one. For example, a header "Created Date" first gets m/d/yyyy from "date", then ends
        /// with the date-time format from "created".
        /// </summary>
        private static void SetGeneralColumnFormats(SpreadsheetDocument doc, SheetData sheetData, List<HeaderInfo> headers)
        {
            var stopwatch = Stopwatch.StartNew();

            // "day" -> m/d/yyyy
            string dayFormat = "m/d/yyyy"; 
            ApplyColumnFormatByHeader(doc, sheetData, headers, "day", dayFormat);
            ApplyColumnFormatByHeader(doc, sheetData, headers, "date", dayFormat);
            ApplyColumnFormatByHeader(doc, sheetData, headers, "expiration", dayFormat);

            // "month" -> mmm yyyy
            string monthFormat = "mmm yyyy"; 
            ApplyColumnFormatByHeader(doc, sheetData, headers, "month", monthFormat);

            string createdFormatCode = "m/d/yyyy h:mm:ss AM/PM";
            ApplyColumnFormatByHeader(doc, sheetData, headers, "created", createdFormatCode);
            ApplyColumnFormatByHeader(doc, sheetData, headers, "modified", createdFormatCode);
        }
        /// <summary>
        /// Each call ensures one NumberingFormat and one CellFormat exist for numberFormatCode,
        /// then applies that style to data rows (row index above 1) in every matching column.
        /// Repeated calls with the same code reuse both entries instead of adding duplicates.
        /// </summary>
        private static void ApplyColumnFormatByHeader(
            SpreadsheetDocument doc,
            SheetData sheetData,
            List<HeaderInfo> headers,
            string headerSearchText,
            string numberFormatCode,
            bool exactMatch = false)
        {
            // Add the number format to styles (custom formats start at numFmtId 164)
            var stylesPart = GetOrCreateStylesPart(doc);
            // A styles part that was just added has no stylesheet yet.
            if (stylesPart.Stylesheet == null)
                InitializeBasicStylesheet(doc);

            uint formatId = 0; //amended below

            // Find or create NumberingFormats node
            NumberingFormats numberingFormats = stylesPart.Stylesheet.NumberingFormats;
            if (numberingFormats == null)
            {
                numberingFormats = new NumberingFormats();
                stylesPart.Stylesheet.NumberingFormats = numberingFormats;
            }
            // Reuse is keyed on the exact format code string, so the same code never gets a second
            // id.
            var numberFormat = numberingFormats.Elements<NumberingFormat>().FirstOrDefault(nf => nf.FormatCode == numberFormatCode);
            if (numberFormat == null)
            {
                // A new id is one past the highest present, or 164 for an empty list. With
                // existing ids 164 and 165 the new format gets 166.
                formatId = numberingFormats.Elements<NumberingFormat>().Any()
                    ? numberingFormats.Elements<NumberingFormat>().Max(nf => nf.NumberFormatId!.Value) + 1
                    : 164;
                numberingFormats.Append(new NumberingFormat()
                {
                    NumberFormatId = formatId,
                    FormatCode = numberFormatCode,
                });
                // The count attribute is kept equal to the number of children after each append.
                numberingFormats.Count = (uint)numberingFormats.ChildElements.Count;
            }
            else
            {
                formatId = numberFormat.NumberFormatId!.Value;
            }

            var cellFormats = stylesPart.Stylesheet.CellFormats;
            if (cellFormats == null)
            {
                cellFormats = new CellFormats();
                stylesPart.Stylesheet.CellFormats = cellFormats;
            }

            // add as we want to use it for numfmt
            var cellformat = cellFormats.Elements<CellFormat>().FirstOrDefault(x => x.NumberFormatId?.Value == formatId &&
               x.ApplyNumberFormat == true);

            uint dateStyleIndex = 0;

            if (cellformat == null)
            {
                // Cells refer to a CellFormat by its zero-based position, so the element count
                // taken before the append is the new one's index. With three existing xf entries,
                // the new one is index 3.
                dateStyleIndex = (uint)cellFormats.Count();
                cellFormats.Append(new CellFormat()
                {
                    NumberFormatId = formatId,
                    ApplyNumberFormat = true
                });
                cellFormats.Count = (uint)cellFormats.Count(); // update count after adding dateStyle
            }
            else
            {
                // For a reused CellFormat, its position in the list is the style index.
                dateStyleIndex = (uint)cellFormats.Elements<CellFormat>().ToList().IndexOf(cellformat);
            }
            foreach (var header in headers)
            {
                // The default is a case-insensitive substring test; exactMatch switches to
                // whole-name equality, still ignoring case.
                bool isMatch = !exactMatch ?
                    header.Name.Contains(headerSearchText, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(header.Name, headerSearchText, StringComparison.OrdinalIgnoreCase);
                if (isMatch)
                {
                    // Row 1 is skipped as the header, and every row must carry a RowIndex. Only
                    // cells that already exist are styled; none are created.
                    foreach (var row in sheetData.Elements<Row>().Where(r => r.RowIndex!.Value > 1))
                    {
                        // The reference is built from the header's column name and the row number.
                        // Column "C" in row 5 looks for "C5", so cells without a CellReference are
                        // never matched.
                        var cell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference == $"{header.ColumnName}{row.RowIndex!.Value}");
                        if (cell != null)
                        {
                            // Replaces any earlier StyleIndex on the cell, which is why the order
                            // of calls in SetGeneralColumnFormats decides the final format.
                            cell.StyleIndex = dateStyleIndex; // Apply the date style
                        }
                    }
                }
            } 

        }
        // Converts Kendo number formats to Excel format codes
        private static string ConvertKendoNumberFormatToExcelNumberFormat(string kendoNumberFormat)
        {
            // Only the listed strings are known. Any other input, including null, throws, so
            // callers must pass one of these.
            switch (kendoNumberFormat)
            {
                case "{0:c2}":
                    // Currency codes show positives padded by the width of ")" so they align with
                    // negatives, which appear in red parentheses.
                    return "$#,##0.00_);[Red]($#,##0.00)";
                case "{0:c3}":
                    return "$#,##0.000_);[Red]($#,##0.000)";
                case "{0:c4}":
                    return "$#,##0.0000_);[Red]($#,##0.0000)";
                case "{0:c5}":
                    return "$#,##0.00000_);[Red]($#,##0.00000)";
                case "{0:c6}":
                    return "$#,##0.000000_);[Red]($#,##0.000000)";
                case "{0:n0}":
                    return "#,##0";
                case "{0:n1}":
                    return "#,##0.0";
                case "{0:n2}":
                    return "#,##0.00";
                case "{0:n3}":
                    return "#,##0.000";
                case "{0:n4}":
                    return "#,##0.0000";
                case "{0:n5}":
                    return "#,##0.00000";
                case "{0:n6}":
                    return "#,##0.000000";
                case "{0:d}":
                    return "m/d/yyyy"; // Date format
                case "{0:dd}":
                    return "d"; // Day
                case "{0:p5}":
                    return "0.00000%";
                case "MMM yyyy":
                    return "mmm yyyy";
                default:
                    throw new Exception("number format conversion not found");
            }
        }
        /// <summary>
        /// Gets the text value of a cell, resolving shared strings
        /// </summary>
        /// <param name="cell">The cell to get value from</param>
        /// <param name="workbookPart">The workbook part containing shared strings</param>
        /// <returns>The cell text, or null if there is none</returns>
        public static string? GetCellValue(Cell cell, WorkbookPart workbookPart)
        {
            // Returns null when there is no cell, no workbook part or no stored value, rather than
            // an empty string.
            if (cell == null || workbookPart == null || cell.CellValue == null)
                return null;

            string value = cell.CellValue.InnerText;

            // Handle shared string lookup
            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                var stringPart = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
                if (stringPart?.SharedStringTable != null &&
                    int.TryParse(value, out int stringIndex))
                {
                    // The index is zero-based. A value of "2" returns the text of the third item,
                    // and an index past the end gives null.
                    var stringItem = stringPart.SharedStringTable.Elements<SharedStringItem>()
                        .ElementAtOrDefault(stringIndex);
                    return stringItem?.InnerText;
                }
                // A shared-string cell whose table is missing or whose value is not an integer
                // yields null.
                return null;
            }

            // Every other type is returned as stored. Numbers and dates come back as their raw
            // serial text, unformatted.
            return value;
        }

        //cell val for write
        private static void SetCellValue(
      Cell? cell,
      object? value,
      SharedStringCache? sstCache = null,
      uint? styleIndex = null,
      CellValues? explicitType = null)
        {
            // A null value clears both the value and the data type, so the cell renders empty.
            if (value == null)
            {
                cell.CellValue = null;
                cell.DataType = null;
            }
            // Use explicit type if provided
            else if (explicitType != null)
            {
                // An explicit type wins over inference, and the value's ToString() is stored as
                // given.
                cell.DataType = explicitType.Value;
                cell.CellValue = new CellValue(value.ToString() ?? string.Empty);
            }
            else if (value is string s)
            {
                if (sstCache != null)
                {
                    // With a cache, the string is replaced by its table index written in invariant
                    // culture; without one, the text goes inline into the cell.
                    var index = sstCache.GetStringIndex(s).ToString(CultureInfo.InvariantCulture);
                    cell.DataType = CellValues.SharedString;
                    cell.CellValue = new CellValue(index);
                }
                else
                {
                    cell.DataType = CellValues.String;
                    cell.CellValue = new CellValue(s);
                }
            }
            else if (value is DateTime dt)
            {
                cell.DataType = null;
                // Dates are stored as OLE Automation serial numbers with no data type, so they
                // display as dates only with a date style applied.
                cell.CellValue = new CellValue(dt.ToOADate().ToString(CultureInfo.InvariantCulture));
            }
            else if (value is DateOnly dateonly)
            {
                // DateOnly becomes midnight, so its serial is a whole number.
                var dateTimeValue = dateonly.ToDateTime(TimeOnly.MinValue);
                cell.DataType = null;
                cell.CellValue = new CellValue(dateTimeValue.ToOADate().ToString(CultureInfo.InvariantCulture));
            }
            else if (value is int || value is long || value is decimal || value is double)
            {
                // Invariant-culture conversion keeps "." as the decimal separator whatever the
                // thread culture.
                var numericValue = Convert.ToDouble(value, CultureInfo.InvariantCulture);

                if (double.IsNaN(numericValue) || double.IsInfinity(numericValue))
                {
                    cell.CellValue = null;
                }
                else
                {
                    cell.DataType = CellValues.Number;
                    cell.CellValue = new CellValue(numericValue.ToString(CultureInfo.InvariantCulture));
                }
            }
            else if (value is bool b)
            {
                cell.DataType = CellValues.Boolean;
                cell.CellValue = new CellValue(b ? "1" : "0");
            }
            else
            {
                cell.DataType = CellValues.String;
                cell.CellValue = new CellValue(value.ToString() ?? string.Empty);
            }

            // A style index of 0 or null leaves the cell's current StyleIndex untouched.
            if (styleIndex.HasValue && styleIndex.Value > 0)
            {
                cell.StyleIndex = styleIndex.Value;
            }
        }
        private static Cell CreateCell(string columnLetter, uint row, object value, SharedStringCache sstCache, uint styleIndex)
        {
            // The reference is the column letters followed by the row number, so "B" and row 7
            // give "B7".
            var cell = new Cell
            {
                CellReference = columnLetter + row.ToString()
            };
            SetCellValue(cell, value, sstCache, styleIndex);
            return cell;
        }

        private static WorksheetPart? GetWorksheetPartByName(SpreadsheetDocument document, string sheetName)
        {
            // If several sheets share the name, the first one is used.
            var sheets = document.WorkbookPart.Workbook.GetFirstChild<Sheets>()
                        .Elements<Sheet>().Where(s => s.Name == sheetName);
            if (!sheets.Any())
                return null;

            string? relationshipId = sheets.First().Id.Value;
            // The sheet's relationship id resolves to its part, which is cast to WorksheetPart.
            return (WorksheetPart)document.WorkbookPart.GetPartById(relationshipId);
        }

        /// <summary>
        /// Clears data in a worksheet by deleting all rows below the header row
        /// and all cells from the first empty header column onwards
        /// </summary>
        /// <param name="doc">The SpreadsheetDocument instance</param>
        /// <param name="sheetName">The name of the worksheet to clear</param>
        public static void ClearSheet(SpreadsheetDocument doc, string sheetName)
        {
            WorksheetPart worksheetPart = GetOrCreateWorksheetPart(doc, sheetName);
            SheetData? sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            if (sheetData == null) return;

            // Remove all rows except the header row
            var rowsToDelete = sheetData.Elements<Row>()
                .Where(r => r.RowIndex == null || r.RowIndex.Value != 1)
                .ToList();
            foreach (var row in rowsToDelete)
                row.Remove();

            // Remove all columns starting from first empty header
            DeleteCellsFromFirstEmptyHeader(doc, sheetName);
        }

        private static void DeleteCellsFromFirstEmptyHeader(SpreadsheetDocument doc, string sheetName)
        {
            WorksheetPart worksheetPart = GetOrCreateWorksheetPart(doc, sheetName);
            SheetData? sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>();
            if (sheetData == null) return;

            // The header is the row whose RowIndex is 1, not simply the first row element.
            Row? headerRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == 1);
            if (headerRow == null) return;


            // Get the maximum column index from header row
            int maxColIndex = headerRow.Elements<Cell>()
                .Select(cell => GetColumnIndex(cell.CellReference?.Value ?? ""))
                .DefaultIfEmpty(0).Max();

            int firstEmptyColIndex = 0;
            // Walks columns left to right from column 1. A gap counts as empty, whether the cell
            // is absent or its text is blank or whitespace.
            for (int colIndex = 1; colIndex <= maxColIndex; colIndex++)
            {
                string colName = GetColumnName(colIndex);
                string cellRef = colName + "1";
                var cell = headerRow.Elements<Cell>()
                    .FirstOrDefault(c => string.Equals(c.CellReference?.Value, cellRef, StringComparison.OrdinalIgnoreCase));
                var cellVal = GetCellValue(cell, doc!.WorkbookPart);
                // Suppose A1 and B1 hold text, C1 is absent and D1 holds text. The scan stops at
                // C, so column C and everything to its right, including D, are deleted.
                if (cell == null || string.IsNullOrWhiteSpace(cellVal))
                {
                    firstEmptyColIndex = colIndex;
                    break;
                }
            }

            // Zero means every header column up to the rightmost was filled, so no cells are
            // deleted.
            if (firstEmptyColIndex == 0)
                return;

            // The list is built before any removal, so the row and cell enumerations are not
            // modified while they are being read.
            var cellsToDelete = sheetData.Elements<Row>()
                .SelectMany(row => row.Elements<Cell>().Where(cell => firstEmptyColIndex <= GetColumnIndex(cell.CellReference?.Value ?? "")))
                .ToList();

            foreach (var cell in cellsToDelete)
            {
                cell.Remove();
            }
        }


    }

}
