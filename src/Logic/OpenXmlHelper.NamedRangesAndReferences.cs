/*
 * Edits an Open XML spreadsheet in memory: it defines a workbook-level name over a sheet's used
 * area, converts between letter-and-digit cell references and numeric rows and columns, turns on
 * refresh of all connections when the file opens, rebuilds table column lists and ranges from
 * header-row contents, and replaces the stylesheet. CreateNamedRange and
 * SynchronizeTableDefinitionsOnSheet both find their extents by scanning SheetData rows. Both
 * depend on GetColumnIndex and GetColumnName being inverses of each other.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fast.Logic
{
    public partial class OpenXmlHelper
    {
        /// <summary>
        /// Creates a dynamic named range that covers all populated cells on a specific sheet.
        /// Named ranges in DefinedNames are read by QueryTable connections.
        /// </summary>
        public static void CreateNamedRange(SpreadsheetDocument doc, string sheetName)
        {
            WorkbookPart? workbookPart = doc.WorkbookPart;
            // The sheet is matched by exact name, and the method throws when there is no match;
            // First() below also throws if the worksheet has no SheetData.
            var sheetChild = workbookPart.Workbook.Sheets?.Elements<Sheet>().FirstOrDefault(s => s.Name == sheetName);
            if (sheetChild == null)
                throw new Exception($"Sheet '{sheetName}' not found.");

            WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheetChild.Id!);
            SheetData sheetData = worksheetPart.Worksheet.Elements<SheetData>().First();

            // Calculate dynamic bounds
            int maxRow = 1;
            // Both bounds start at 1, so a sheet with no rows still yields the range $A$1:$A$1.
            int maxCol = 1;

            foreach (var row in sheetData.Elements<Row>())
            {
                // The bound uses the largest RowIndex, not the row count, so gaps between rows
                // still extend the range; rows without an index are ignored.
                if (row.RowIndex != null && (uint)row.RowIndex > maxRow)
                    maxRow = (int)row.RowIndex.Value;

                foreach (var cell in row.Elements<Cell>())
                {
                    // A cell with no reference gives column 0 and so never raises the bound.
                    int colIndex = GetColumnIndex(cell.CellReference?.Value ?? "");
                    if (colIndex > maxCol)
                        maxCol = colIndex;
                }
            }

            string colName = GetColumnName(maxCol);
            // The range is always anchored at A1 wherever the data starts; for example, maxCol 28
            // and maxRow 12 give $A$1:$AB$12.
            string refersTo = $"$A$1:${colName}${maxRow}";
            string fullRef = $"'{sheetName}'!{refersTo}";

            // Set through the property, so the element takes its schema place before calcPr.
            var definedNames = workbookPart.Workbook.DefinedNames
                ?? (workbookPart.Workbook.DefinedNames = new DefinedNames());

            // Only spaces are stripped, so "Sales Data" becomes "SalesData_Datasource"; an
            // existing name is rewritten in place, so repeated calls never add a duplicate.
            var myRangeName = sheetName.Replace(" ", "") + "_Datasource";
            var existing = definedNames.Elements<DefinedName>().FirstOrDefault(dn => dn.Name == myRangeName);
            if (existing == null)
            {
                var definedName = new DefinedName { Name = myRangeName, Text = fullRef };
                definedNames.Append(definedName);
            }
            else
            {
                existing.Text = fullRef;
            }
        }

        /// <summary>
        /// Takes the first run of digits, so "AB12" gives 12; an empty or digit-less reference
        /// gives 0.
        /// </summary>
        private static uint GetRowIndex(string cellReference)
        {
            if (string.IsNullOrEmpty(cellReference)) return 0;
            var match = Regex.Match(cellReference, @"\d+");
            if (!match.Success) return 0;
            return uint.Parse(match.Value);
        }

        /// <summary>
        /// Both parts of a reference such as "AB12": row 12, column 28.
        /// </summary>
        public static (uint row, uint column) GetRowAndColumn(string cellReference)
        {
            return (GetRowIndex(cellReference), (uint)GetColumnIndex(cellReference));
        }

        /// <summary>
        /// Reads the leading letters as base 26 with A as 1 and stops at the first non-letter: for
        /// "AB12", A gives 1, then B gives 1*26+2 = 28; an empty reference gives 0.
        /// </summary>
        public static int GetColumnIndex(string cellReference)
        {
            int columnIndex = 0;
            foreach (char c in cellReference)
            {
                if (!char.IsLetter(c)) break;
                columnIndex *= 26;
                columnIndex += (c - 'A' + 1);
            }
            return columnIndex;
        }

        /// <summary>
        /// Decrementing before each modulo makes this bijective base 26, with no zero digit: 28
        /// becomes 27, 27%26 gives 'B', and 27/26 = 1; then 1 becomes 0, giving 'A', so the result
        /// is "AB". Zero or negative input gives "".
        /// </summary>
        public static string GetColumnName(int columnIndex)
        {
            string columnName = string.Empty;
            while (columnIndex > 0)
            {
                columnIndex--;
                columnName = Convert.ToChar('A' + columnIndex % 26) + columnName;
                columnIndex /= 26;
            }
            return columnName;
        }

        /// <summary>
        /// Sets the RefreshAllConnections flag in WorkbookProperties.
        /// When enabled, the Excel application will automatically refresh all external
        /// data connections (QueryTable External Connections) when the document is opened.
        /// </summary>
        public static void EnableRefreshAllOnOpen(SpreadsheetDocument doc)
        {
            // With no workbook part, the method returns without changes.
            var workbook = doc.WorkbookPart?.Workbook;
            if (workbook == null) return;

            var workbookProperties = workbook.WorkbookProperties;
            if (workbookProperties == null)
            {
                workbookProperties = new WorkbookProperties();
                // Set through the property, so it takes its schema place after fileVersion and
                // fileSharing and before sheets.
                workbook.WorkbookProperties = workbookProperties;
            }

            // Overwrites any earlier value of the flag.
            workbookProperties.RefreshAllConnections = new BooleanValue(true);
        }

        /// <summary>
        /// Rewrites TableDefinitionPart references, headers, and columns on a specific sheet
        /// to perfectly align the table dimensions with populated sheet data.
        /// </summary>
        public static void SynchronizeTableDefinitionsOnSheet(SpreadsheetDocument doc, string sheetName)
        {
            WorksheetPart? worksheetPart = GetWorksheetPartByName(doc, sheetName);
            if (worksheetPart == null)
                return;

            var sheetData = worksheetPart.Worksheet.Elements<SheetData>().FirstOrDefault();
            if (sheetData == null)
                return;

            // The end row for every table comes from the whole sheet's largest RowIndex, and is 1
            // if the sheet has no rows; a row without an index counts as 0.
            uint maxRow = sheetData.Elements<Row>().Select(r => r.RowIndex?.Value ?? 0).DefaultIfEmpty(1u).Max();

            foreach (var tableDefPart in worksheetPart.TableDefinitionParts)
            {
                var table = tableDefPart.Table;
                if (table.Reference == null || table.TableColumns == null)
                    continue;

                // Only the start cell of the existing range is kept, e.g. "B3" from "B3:D10".
                string? existingStartRef = table.Reference.Value?.Split(':')[0];
                if (string.IsNullOrEmpty(existingStartRef))
                    continue;

                uint headerRowIndex = GetRowIndex(existingStartRef);
                int startColIndex = GetColumnIndex(existingStartRef);
                // The header is the row whose index equals the table's start row; tables whose
                // header row is missing are left untouched.
                var headerRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == headerRowIndex);
                if (headerRow == null)
                    continue;

                var existingCells = headerRow.Elements<Cell>().ToList();
                // The end column is the rightmost referenced cell anywhere in the header row,
                // including cells left of the table's start.
                int maxColIndex = existingCells.Where(c => c.CellReference != null)
                    .Select(c => GetColumnIndex(c.CellReference?.Value ?? string.Empty))
                    .DefaultIfEmpty(0)
                    .Max();

                // The column list is rebuilt from scratch, so earlier column ids and names are
                // discarded.
                table.TableColumns.RemoveAllChildren<TableColumn>();

                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                uint nextColId = 1;

                // Only header cells at or right of the start column become columns, sorted by
                // column position.
                var headerCells = existingCells
                    .Select(c => new { Cell = c, Index = GetColumnIndex(c.CellReference?.Value ?? "") })
                    .Where(x => x.Index > 0 && x.Index >= startColIndex)
                    .OrderBy(x => x.Index)
                    .ToList();

                foreach (var item in headerCells)
                {
                    // The header text is read through the workbook part; when it comes back null,
                    // a positional name such as "Column3" is used.
                    string colName = GetCellValue(item.Cell, doc.WorkbookPart) ?? $"Column{nextColId}";
                    string baseName = colName;
                    int counter = 1;
                    // Names are made unique case-insensitively, so "Name", "name", "Name" become
                    // Name, name2, Name3.
                    while (usedNames.Contains(colName))
                    {
                        counter++;
                        colName = $"{baseName}{counter}";
                    }
                    usedNames.Add(colName);

                    var tableColumn = new TableColumn { Id = nextColId, Name = colName };
                    // Each rebuilt column gets a fresh random uid in the xr3 revision namespace,
                    // upper-cased and wrapped in braces.
                    tableColumn.SetAttribute(new OpenXmlAttribute("xr3", "uid", "http://schemas.microsoft.com/office/spreadsheetml/2016/revision3", "{" + Guid.NewGuid().ToString().ToUpper() + "}"));

                    table.TableColumns.Append(tableColumn);
                    nextColId++;
                }

                // The count attribute is reset so that it matches the number of appended columns.
                table.TableColumns.Count = (uint)table.TableColumns.ChildElements.Count;

                // Update reference range
                string endColName = GetColumnName(maxColIndex);
                // For example, start B3 with header end column 5 and sheet end row 10 gives
                // "B3:E10".
                string newRef = $"{existingStartRef}:{endColName}{maxRow}";
                table.Reference.Value = newRef;

                if (table.AutoFilter?.Reference != null)
                {
                    // The table's AutoFilter, if it has a range, is given the same range as the
                    // table.
                    table.AutoFilter.Reference.Value = newRef;
                }
            }
        }

        public static void InitializeBasicStylesheet(SpreadsheetDocument doc)
        {
            // Replaces any existing stylesheet with a minimal one whose entries at index 0 are
            // what cells with the default style index point to.
            var stylesPart = GetOrCreateStylesPart(doc);

            stylesPart.Stylesheet = new Stylesheet(
                new Fonts(
                    new Font() // 0 default font
                ),
                new Fills(
                    new Fill() // 0 default fill
                ),
                new Borders(
                    new Border() // 0 default border
                ),
                new CellStyleFormats(
                    new CellFormat() // Default cell style format
                ),
                new CellFormats(
                    new CellFormat() // Default cell format (index 0)
                )
            );
        }

        public static void InitializeUniversalStylesheet(SpreadsheetDocument doc)
        {
            var stylesPart = GetOrCreateStylesPart(doc);

            // Any existing stylesheet is replaced wholesale by the one GetUniversalStylesheet
            // returns.
            stylesPart.Stylesheet = GetUniversalStylesheet();
        }
    }
}
