/*
 * Sizes worksheet columns to fit their content, and adds or edits sheets, cells and merged ranges
 * with the Open XML SDK. AutoFitColumns reads up to 1000 rows and turns each cell into the text
 * Excel would show, using GetFormattedCellText, ResolveNumberFormat and
 * ConvertExcelFormatToDotNet. It measures that text with a SixLabors font and counts it in widths
 * of the digit "0". The widest value in each column becomes a Column element, placed where the
 * worksheet schema expects it. The other methods add an empty sheet, delete all worksheets, write
 * value or formula cells and record merged ranges, while GetOrCreateRow keeps rows sorted by
 * index.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SixLabors.Fonts;
using System.Globalization;
using Font = SixLabors.Fonts.Font;
using FontFamily = SixLabors.Fonts.FontFamily;

namespace Fast.Logic;

public partial class OpenXmlHelper
{
    /// <summary>
    /// Replaces the sheet's column definitions with one Column per measured column. It does nothing
    /// when the sheet has no rows or wbPart is null, because shared strings and styles are read
    /// from the workbook part.
    /// </summary>
    public static void AutoFitColumns(Worksheet ws, WorkbookPart? wbPart)
    {
        SheetData? sheetData = ws.GetFirstChild<SheetData>();
        if (sheetData == null || !sheetData.HasChildren || wbPart == null) return;

        SharedStringTablePart? sst = wbPart.SharedStringTablePart;
        Stylesheet? stylesheet = wbPart.WorkbookStylesPart?.Stylesheet;

        // Keys are column indexes from GetColumnIndex, and values are character widths that
        // already include padding.
        Dictionary<int, double> maxWidths = GetColumnWidths(ws, sheetData, sst, stylesheet);
        if (maxWidths.Count == 0) return;

        Columns cols = new Columns();
        // Sorting by column index writes the Column elements in ascending Min order.
        foreach (KeyValuePair<int, double> kvp in maxWidths.OrderBy(k => k.Key))
        {
            cols.Append(new Column
            {
                Min = (uint)kvp.Key,
                Max = (uint)kvp.Key,
                // Width in Excel is in characters. Width is capped at 50 to prevent extreme column lengths.
                Width = Math.Min(kvp.Value, 50),
                CustomWidth = true
            });
        }

        // Only the first existing Columns element is removed before the new one is inserted.
        Columns? existingCols = ws.Elements<Columns>().FirstOrDefault();
        if (existingCols != null) existingCols.Remove();

        // Column element must follow the sheetFormatPr element (which comes right after SheetViews or CustomSheetViews).
        SheetFormatProperties? sheetFormatProperties = ws.GetFirstChild<SheetFormatProperties>();
        if (sheetFormatProperties != null)
        {
            ws.InsertAfter(cols, sheetFormatProperties);
        }
        else
        {
            SheetViews? sheetViews = ws.GetFirstChild<SheetViews>();
            if (sheetViews != null)
            {
                ws.InsertAfter(cols, sheetViews);
            }
            else
            {
                // With neither sheetFormatPr nor sheetViews present, placing the element directly
                // before SheetData still keeps it ahead of the rows.
                ws.InsertBefore(cols, sheetData);
            }
        }
    }

    /// <summary>
    /// Returns a width in characters for each column index: the widest text, measured in a 10-point
    /// font and divided by the width of "0", plus 2. For example, text 42 units wide with a "0" 6
    /// units wide gives 7, and 7 + 2 = 9.
    /// </summary>
    private static Dictionary<int, double> GetColumnWidths(
        Worksheet ws,
        SheetData sheetData,
        SharedStringTablePart? sstPart,
        Stylesheet? stylesheet)
    {
        // Sheets with a native Excel Table get extra header padding for the filter buttons.
        bool hasTables = ws.WorksheetPart?.TableDefinitionParts.Any() == true;

        Dictionary<int, double> widths = new Dictionary<int, double>();

        FontFamily family;
        // Falls back to the first installed font family when Arial is not available.
        if (!SystemFonts.TryGet("Arial", out family))
        {
            family = SystemFonts.Families.First();
        }

        Font arialNormal = family.CreateFont(10, FontStyle.Regular);
        Font arialBold = family.CreateFont(10, FontStyle.Bold);

        TextOptions optNormal = new TextOptions(arialNormal);
        TextOptions optBold = new TextOptions(arialBold);

        // Dividing measured widths by this value turns them into the character units that
        // Column.Width uses.
        double numWidth = TextMeasurer.MeasureSize("0", optNormal).Width;

        // Parse MergeCells to merged areas
        List<(int StartCol, uint StartRow, int EndCol, uint EndRow)> mergedAreas = new List<(int, uint, int, uint)>();
        MergeCells? merges = ws.Elements<MergeCells>().FirstOrDefault();
        if (merges != null)
        {
            foreach (MergeCell merge in merges.Elements<MergeCell>())
            {
                // A reference without a colon, or with more than one, adds no merged area.
                if (merge.Reference?.Value == null) continue;
                string[] parts = merge.Reference.Value.Split(':');
                if (parts.Length == 2)
                {
                    mergedAreas.Add(
                        (GetColumnIndex(parts[0]), GetRowIndex(parts[0]), GetColumnIndex(parts[1]), GetRowIndex(parts[1]))
                    );
                }
            }
        }

        // Measure a sample of rows (first 1000 rows) for performance.
        foreach (Row row in sheetData.Elements<Row>().Take(1000))
        {
            // Only row 1 counts as the header and is measured in bold. A row without RowIndex is
            // measured in the regular font.
            bool isHeader = row.RowIndex?.Value == 1;
            TextOptions opt = isHeader ? optBold : optNormal;

            foreach (Cell cell in row.Elements<Cell>())
            {
                if (cell.CellReference?.Value == null) continue;

                int colIndex = GetColumnIndex(cell.CellReference.Value);
                uint rowIndex = GetRowIndex(cell.CellReference.Value);
                // A cell whose column or row parses to zero is skipped and adds nothing to the
                // widths.
                if (colIndex == 0 || rowIndex == 0) continue;

                // Skip if merged
                bool isMerged = mergedAreas.Any(r => colIndex >= r.StartCol && colIndex <= r.EndCol && rowIndex >= r.StartRow && rowIndex <= r.EndRow);
                // Every cell inside a merged area, the top-left one included, is ignored, so text
                // that spans several columns does not widen a single column.
                if (isMerged) continue;

                string? text = GetFormattedCellText(cell, sstPart, stylesheet);
                if (string.IsNullOrEmpty(text)) continue;

                FontRectangle size = TextMeasurer.MeasureSize(text, opt);

                // Approximate width in characters.
                double width = size.Width / numWidth;

                // Add extra padding for bold header buttons and sort arrows.
                if (isHeader && hasTables) width += 3;

                // Keeps the largest width seen so far in each column.
                if (!widths.TryGetValue(colIndex, out double currentMax) || width > currentMax)
                {
                    widths[colIndex] = width;
                }
            }
        }

        // Add a small padding of two characters
        return widths.ToDictionary(kvp => kvp.Key, kvp => kvp.Value + 2);
    }

    /// <summary>
    /// Picks text by DataType: shared strings are looked up by index, inline strings use their
    /// inner text, booleans become TRUE or FALSE, and numbers are formatted through the cell
    /// style's number format. Anything else returns the raw value, and a cell with neither value
    /// nor inline string gives an empty string.
    /// </summary>
    private static string GetFormattedCellText(Cell cell, SharedStringTablePart? sstPart, Stylesheet? stylesheet)
    {
        if (cell == null || (cell.CellValue == null && cell.InlineString == null)) return string.Empty;

        string rawValue = cell.CellValue?.InnerText ?? string.Empty;

        if (cell.DataType?.Value == CellValues.SharedString)
        {
            if (int.TryParse(rawValue, out int idx))
            {
                SharedStringTable? sst = sstPart?.SharedStringTable;
                if (sst != null)
                {
                    // An index past the end of the table yields null, so the raw index text is
                    // returned instead.
                    SharedStringItem? item = sst.Elements<SharedStringItem>().ElementAtOrDefault(idx);
                    return item?.InnerText ?? rawValue;
                }
            }
            return rawValue;
        }
        else if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InnerText ?? rawValue;
        }
        else if (cell.DataType?.Value == CellValues.Boolean)
        {
            // Only "1" gives TRUE, and any other value gives FALSE.
            return rawValue == "1" ? "TRUE" : "FALSE";
        }
        else if (double.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double num))
        {
            // A cell with no StyleIndex uses the format at position 0.
            uint styleIdx = cell.StyleIndex?.Value ?? 0;
            string? numFmt = ResolveNumberFormat(styleIdx, stylesheet);

            if (!string.IsNullOrEmpty(numFmt))
            {
                // Strip color/currency brackets to determine if this is a date/time format
                string cleanPattern = System.Text.RegularExpressions.Regex.Replace(numFmt, @"\[.*?\]|\"".*?\""", "");
                // After bracketed codes and quoted literals are removed, any d, y, h, m or s, or
                // "tt", marks a date or time format. For example, "[Red]0.00" cleans to "0.00" and
                // stays numeric, while "dd/MM/yyyy" matches.
                if (System.Text.RegularExpressions.Regex.IsMatch(cleanPattern, @"[dyhmsM]|tt", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    try
                    {
                        // FromOADate throws for values outside the OLE Automation date range, and
                        // the empty catch then lets the number-section path handle the value.
                        DateTime dt = DateTime.FromOADate(num);
                        return dt.ToString(numFmt, CultureInfo.CurrentCulture);
                    }
                    catch { }
                }

                // Parse number section
                string[] sections = numFmt.Split(';');
                // A positive value uses the first section. A negative value uses the second and
                // zero uses the third, when those sections exist, and otherwise the first is used.
                // With "0.00;(0.00)" and -5, this picks "(0.00)".
                string activeSection = num > 0 ? sections[0] :
                                       (num < 0 && sections.Length > 1 ? sections[1] :
                                       (num == 0 && sections.Length > 2 ? sections[2] : sections[0]));

                // Strip bracket codes and spacing spacers
                string netFmt = System.Text.RegularExpressions.Regex.Replace(activeSection, @"\[[^\]]+\]|\*.", "");
                // Removes Excel's width spacers, an underscore plus the character after it, after
                // the previous line dropped bracket codes and "*" fill characters.
                netFmt = System.Text.RegularExpressions.Regex.Replace(netFmt, @"_.", "");

                try
                {
                    string formatted = num.ToString(netFmt, CultureInfo.CurrentCulture);

                    // Handle parentheses style for negative numbers e.g. 0.00;(0.00)
                    if (activeSection.Contains("_)") && sections.Length > 1 && sections[1].Contains('('))
                    {
                        // The stripped "_)" reserved room for a closing parenthesis, so one space
                        // is added back to keep positive values as wide as parenthesised
                        // negatives.
                        formatted += " ";
                    }

                    return formatted;
                }
                catch (FormatException)
                {
                    // A pattern that .NET rejects falls back to default number formatting.
                    return num.ToString(CultureInfo.CurrentCulture);
                }
            }
            else
            {
                return num.ToString(CultureInfo.CurrentCulture);
            }
        }

        return rawValue;
    }

    /// <summary>
    /// Maps built-in number format ids to patterns. These are used only when the stylesheet has no
    /// custom format with the same id; ids not listed here resolve to no format.
    /// </summary>
    private static readonly Dictionary<uint, string> BuiltInFormats = new Dictionary<uint, string>
    {
        { 14, "dd/mm/yyyy" },
        { 15, "dd-mmm-yy" },
        { 16, "dd-mmm" },
        { 17, "mmm-yy" },
        { 18, "h:mm AM/PM" },
        { 19, "h:mm:ss AM/PM" },
        { 20, "hh:mm" },
        { 21, "hh:mm:ss" },
        { 22, "dd/mm/yyyy hh:mm" }
    };

    /// <summary>
    /// Finds the CellFormat at position styleIndex and looks up its NumberFormatId, first among
    /// custom NumberingFormats and then in BuiltInFormats. It returns null when any step finds
    /// nothing, and otherwise a pattern converted for .NET.
    /// </summary>
    private static string? ResolveNumberFormat(uint styleIndex, Stylesheet? stylesheet)
    {
        if (stylesheet?.CellFormats == null) return null;

        // A style index past the end of CellFormats gives null, and so no format.
        CellFormat? cellFormat = stylesheet.CellFormats.ElementAtOrDefault((int)styleIndex) as CellFormat;
        if (cellFormat?.NumberFormatId == null) return null;

        uint numFmtId = cellFormat.NumberFormatId.Value;

        // Check custom format
        NumberingFormat? customNumFmt = stylesheet.NumberingFormats?
            .Elements<NumberingFormat>()
            .FirstOrDefault(f => f.NumberFormatId?.Value == numFmtId);

        string? formatCode = customNumFmt?.FormatCode?.Value;

        // Check built-in format
        if (string.IsNullOrEmpty(formatCode) && BuiltInFormats.TryGetValue(numFmtId, out string? builtin))
        {
            formatCode = builtin;
        }

        if (string.IsNullOrEmpty(formatCode)) return null;

        return ConvertExcelFormatToDotNet(formatCode);
    }

    /// <summary>
    /// Turns Excel date and time codes into .NET ones, mainly by telling months apart from minutes.
    /// "dd/mm/yyyy" becomes "dd/MM/yyyy", and "h:mm AM/PM" becomes "H:mm tt" because "mm" after
    /// "h:" stays lower case.
    /// </summary>
    private static string ConvertExcelFormatToDotNet(string excelFormat)
    {
        string format = excelFormat;

        // Replace full year first
        format = System.Text.RegularExpressions.Regex.Replace(format, @"\byy\b", "yy");
        // Replace m/mm/mmm/mmmm
        format = format.Replace("mmmm", "MMMM");
        // Runs after "mmmm" has become "MMMM", so only three-letter runs that are still lower case
        // are matched.
        format = format.Replace("mmm", "MMM");
        // The word boundary keeps "mm" inside longer runs unchanged. An "m" or "mm" after an
        // hour or before seconds means minutes, as in "hh:mm", and stays lower case.
        format = System.Text.RegularExpressions.Regex.Replace(format, @"(?<!h\W*)\bmm\b(?!\W*s)", "MM");
        format = System.Text.RegularExpressions.Regex.Replace(format, @"(?<!h\W*)\bm\b(?!\W*s)", "M");
        // Replace d/dd
        format = format.Replace("dd", "dd");
        format = System.Text.RegularExpressions.Regex.Replace(format, @"\bd\b", "d");
        // Replace h/hh
        format = format.Replace("hh", "HH");
        format = System.Text.RegularExpressions.Regex.Replace(format, @"\bh\b", "H");
        // Replace s/ss
        format = format.Replace("ss", "ss");
        // Replace AM/PM
        format = format.Replace("AM/PM", "tt", StringComparison.OrdinalIgnoreCase);

        return format;
    }

    /// <summary>
    /// Creates the workbook part, Workbook and Sheets element if any is missing. It then adds a
    /// worksheet part with an empty SheetData and registers a Sheet pointing to it through its
    /// relationship id.
    /// </summary>
    public static Worksheet AddEmptySheet(SpreadsheetDocument document, string sheetName)
    {
        WorkbookPart wbPart = document.WorkbookPart ?? document.AddWorkbookPart();
        wbPart.Workbook ??= new Workbook();

        Sheets sheets = wbPart.Workbook.GetFirstChild<Sheets>() ?? wbPart.Workbook.AppendChild(new Sheets());

        WorksheetPart newSheetPart = wbPart.AddNewPart<WorksheetPart>();
        newSheetPart.Worksheet = new Worksheet(new SheetData());

        // The new id is one more than the largest existing one, and 1 for the first sheet. Ids 1,
        // 2 and 5 give 6, and a sheet without an id counts as 0.
        uint sheetId = sheets.Elements<Sheet>().Any() ? sheets.Elements<Sheet>().Max(s => s.SheetId?.Value ?? 0) + 1 : 1;

        Sheet sheet = new Sheet()
        {
            Id = wbPart.GetIdOfPart(newSheetPart),
            SheetId = sheetId,
            Name = sheetName
        };

        sheets.Append(sheet);
        return newSheetPart.Worksheet;
    }

    /// <summary>
    /// Deletes every worksheet part, then the Sheet entries that referred to them, and saves the
    /// workbook, which is left with zero sheets.
    /// </summary>
    public static void RemoveAllWorksheets(SpreadsheetDocument doc)
    {
        WorkbookPart? wbPart = doc.WorkbookPart;
        if (wbPart == null) return;

        // Perform a "shallow copy" of the collection (using ToList())
        // to avoid modifying the collection while iterating over it
        List<WorksheetPart> workSheetPartsToRemoveCopy = wbPart.WorksheetParts.ToList();

        foreach (WorksheetPart part in workSheetPartsToRemoveCopy)
        {
            wbPart.DeletePart(part);
        }

        // Clean up the logical <sheets> tag.
        Sheets? sheetsElement = wbPart.Workbook.Sheets;
        sheetsElement?.RemoveAllChildren<Sheet>();

        // Write root workbook file with zero worksheets
        wbPart.Workbook.Save();
    }

    /// <summary>
    /// Writes a value into the cell at 1-based column and row, creating the row and cell if needed.
    /// It throws when the worksheet has no SheetData.
    /// </summary>
    public static Cell InsertCell(
        int colIndex,           // 1-based column index
        int rowIndex,           // 1-based row index
        WorksheetPart wsPart,
        object value,
        CellValues? dataType = null)
    {
        SheetData sheetData = wsPart.Worksheet.GetFirstChild<SheetData>()
            ?? throw new InvalidOperationException("SheetData not found in worksheet.");

        // If Cell already exists in Row it will modify. If not exits, it will create and add to row.
        Cell cell = GetOrCreateCell(sheetData, rowIndex, colIndex, true);
        SetCellValue(cell, value, explicitType: dataType);
        return cell;
    }

    /// <summary>
    /// Appends a merged range to the first MergeCells element, creating that element after the last
    /// schema predecessor present. Passing "A1" and "C1" records "A1:C1".
    /// </summary>
    public static void MergeCells(WorksheetPart wsPart, string startCellRef, string endCellRef)
    {
        // MergeCells must come after SheetData in the worksheet schema. It is placed after the
        // last of SheetData and the elements that follow it up to CustomSheetViews.
        MergeCells mergeCells = wsPart.Worksheet.Elements<MergeCells>().Any()
            ? wsPart.Worksheet.Elements<MergeCells>().First()
            : wsPart.Worksheet.InsertAfter(new MergeCells(),
                wsPart.Worksheet.ChildElements.Last(e => e is SheetData or SheetCalculationProperties or SheetProtection
                    or ProtectedRanges or Scenarios or AutoFilter or SortState or DataConsolidate or CustomSheetViews));

        // The reference is stored as given, and existing merges are not checked for overlap.
        mergeCells.Append(new MergeCell { Reference = $"{startCellRef}:{endCellRef}" });
    }

    /// <summary>
    /// Sets a formula on the cell at the given column and row, creating it if needed, and throws
    /// when SheetData is missing.
    /// </summary>
    public static Cell InsertFormulaCell(
        int colIndex,
        int rowIndex,
        WorksheetPart wsPart,
        string formula)
    {
        SheetData sheetData = wsPart.Worksheet.GetFirstChild<SheetData>()
            ?? throw new InvalidOperationException("SheetData not found in worksheet.");

        // If Cell already exists in Row it will modify. If not exits, it will create and add to row.
        Cell cell = GetOrCreateCell(sheetData, rowIndex, colIndex, true);

        // Write the formula and clear the data type
        cell.CellFormula = new CellFormula(formula);
        // Removing DataType drops any type left from an earlier value written to this cell.
        cell.DataType = null;

        return cell;
    }

    /// <summary>
    /// Returns the row with this index if there is one. Otherwise it inserts a new row before the
    /// first row with a higher index, or appends it when keepOrder is false or no higher row
    /// exists. With rows 1 and 3, asking for 2 inserts it before 3. A row without RowIndex counts
    /// as 0.
    /// </summary>
    private static Row GetOrCreateRow(SheetData sheetData, uint rowIndex, bool keepOrder = true)
    {
        Row? row = sheetData.Elements<Row>()
                            .FirstOrDefault(r => (r.RowIndex ?? 0u) == rowIndex);

        if (row != null) return row;

        row = new Row { RowIndex = rowIndex };

        if (keepOrder)
        {
            Row? next = sheetData.Elements<Row>()
                                 .FirstOrDefault(r => (r.RowIndex ?? 0u) > rowIndex);
            if (next != null)
            {
                sheetData.InsertBefore(row, next);
            }
            else
            {
                sheetData.Append(row);
            }
        }
        else
        {
            sheetData.Append(row);
        }

        return row;
    }
}
