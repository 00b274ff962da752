using System.Security;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Fast.Authentication;
using Fast.Excel;
using Microsoft.AspNetCore.OData.Edm;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.OData.ModelBuilder;
using DocumentFormat.OpenXml.Validation;



using System.Data;
using System.Linq.Expressions;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using System.Text.Json;
using Fast.Authorization;
using Azure.Core;
using Fast.Localization;
using CellValues = DocumentFormat.OpenXml.Spreadsheet.CellValues;
using DocumentFormat.OpenXml.Office2010.ExcelAc;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Fast.Logic
{
    public partial class OpenXmlHelper
    {
        // Helper: Get/create a cell at (rowIndex, colIndex) (1-based)
        private static Cell GetOrCreateCell(SheetData sheetData, int rowIndex, int colIndex, bool keepOrder = true)
        {
            Row row = GetOrCreateRow(sheetData, (uint)rowIndex, keepOrder);
            string colName = GetColumnName(colIndex);
            string cellReference = colName + rowIndex;

            // The reference is matched without regard to case, so an existing "a1" is reused
            // rather than duplicated.
            var cell = row.Elements<Cell>().FirstOrDefault(c =>
                string.Equals(c.CellReference, cellReference, StringComparison.OrdinalIgnoreCase));
            if (cell is not null) return cell;

            cell = new Cell() { CellReference = cellReference };
            if (keepOrder)
            {
                // Cells in a row must stay sorted by column for the file to be valid. The new cell
                // is placed before the first cell further right. A cell with no reference maps
                // through an empty string when its column is computed.
                var refCell = row.Elements<Cell>().FirstOrDefault(c =>
                    GetColumnIndex(c.CellReference?.Value ?? "") > colIndex);
                if (refCell is not null) row.InsertBefore(cell, refCell);
                else row.Append(cell);
            }
            else
            {
                // With keepOrder off, the cell is only appended; callers must add cells left to
                // right or the row ends up out of order.
                row.Append(cell);
            }

            return cell;
        }

        private static void ApplyStyleWithPreservedBorder(Cell cell, uint styleIndex, StylesheetCache cache)
        {
            // Both formats are clones, so editing them never changes a format already shared by
            // other cells. AddCellFormat returns the index to store.
            CellFormat format = cache.GetCellFormatClone(styleIndex);

            if (cell.StyleIndex != null)
            {
                var original = cache.GetCellFormatClone(cell.StyleIndex.Value);
                // Only the border id is carried over from the old style; fill, font and number
                // format come from the new style.
                if (original.BorderId != null)
                {
                    format.BorderId = original.BorderId.Value;
                    format.ApplyBorder = true;
                }
            }

            cell.StyleIndex = cache.AddCellFormat(format);
        }


        /// <summary>
        /// Cells are created lazily as the sequence is enumerated, so every cell in the rectangle
        /// exists afterwards even if it was absent before. rowCount or colCount of zero or less
        /// yields nothing.
        /// </summary>
        private static IEnumerable<Cell> GetCellsInRange(SheetData sheetData, int startRow, int startCol, int rowCount, int colCount)
        {
            int endRow = startRow + rowCount - 1;
            int endCol = startCol + colCount - 1;
            for (int rowIndex = startRow; rowIndex <= endRow; rowIndex++)
            {
                for (int colIndex = startCol; colIndex <= endCol; colIndex++)
                {
                    yield return GetOrCreateCell(sheetData, rowIndex, colIndex);
                }
            }
        }

        // Style a single cell
        public static void ApplyStyleToCellWithPreservedBorder( WorksheetPart wsPart, StylesheetCache stylesheetCache, int colIndex, int rowIndex, object value, uint styleIndex)
        {
            // InsertCell writes the value first, so the style below applies to the cell that holds
            // it.
            Cell cell = InsertCell(colIndex, rowIndex, wsPart, value); // creates/writes value

            ApplyStyleWithPreservedBorder(cell, styleIndex, stylesheetCache);
        }

        // Style all cells in a range
        public static void ApplyStyleToRangeWithPreservedBorder(WorksheetPart wsPart, StylesheetCache stylesheetCache, int startRow, int startCol, int rowCount, int colCount, uint styleIndex)
        {
            SheetData sheetData = wsPart.Worksheet.GetFirstChild<SheetData>() ?? throw new InvalidOperationException("SheetData not found.");
            foreach (var cell in GetCellsInRange(sheetData, startRow, startCol, rowCount, colCount))
            {
                ApplyStyleWithPreservedBorder(cell, styleIndex, stylesheetCache);
            }
        }

        // Outline-only border (does not change fill/font)
        public static void ApplyOutlineBorderToRange(WorksheetPart wsPart,StylesheetCache stylesheetCache,int startRow,int startCol,int rowCount,int colCount,BorderStyleValues borderStyle)
        {
            SheetData sheetData = wsPart.Worksheet.GetFirstChild<SheetData>() ?? throw new InvalidOperationException("SheetData not found.");
            int endRow = startRow + rowCount - 1;
            int endCol = startCol + colCount - 1;

            foreach (var cell in GetCellsInRange(sheetData, startRow, startCol, rowCount, colCount))
            {
                int rowIndex = (int)GetRowIndex(cell.CellReference);
                int colIndex = GetColumnIndex(cell.CellReference);

                bool isTop = rowIndex == startRow;
                bool isBottom = rowIndex == endRow;
                bool isLeft = colIndex == startCol;
                bool isRight = colIndex == endCol;

                // Interior cells are left untouched; only the rim gets a border. A single-cell
                // range is top, bottom, left and right at once.
                if (isTop || isBottom || isLeft || isRight)
                {
                    // Get current format and clone
                    CellFormat currentFormat = stylesheetCache.GetCellFormatClone(cell.StyleIndex ?? 0);

                    // Get current border and clone
                    Border currentBorder = stylesheetCache.GetBorderClone(currentFormat.BorderId ?? 0);

                    // Apply border sides
                    if (isTop) currentBorder.TopBorder = new TopBorder { Style = borderStyle };
                    if (isBottom) currentBorder.BottomBorder = new BottomBorder { Style = borderStyle };
                    if (isLeft) currentBorder.LeftBorder = new LeftBorder { Style = borderStyle };
                    if (isRight) currentBorder.RightBorder = new RightBorder { Style = borderStyle };

                    // Add the new border and update format
                    currentFormat.BorderId = stylesheetCache.AddBorder(currentBorder);
                    currentFormat.ApplyBorder = true;

                    // Apply the new format index to the cell
                    cell.StyleIndex = stylesheetCache.AddCellFormat(currentFormat);
                }
            }
        }


        public class HeaderInfo
        {
            public required string Name { get; set; }
            public int ColumnIndex { get; set; }
            public uint StyleIndex { get; set; }
        }


        // Adds an Excel Table definition for a given sheet and range
        public static void AddTableToSheet(SpreadsheetDocument doc, string sheetName)
        {
            var wsPart = GetWorksheetPartByName(doc, sheetName);
            if (wsPart == null)
                return;

            var sheetData = wsPart.Worksheet.GetFirstChild<SheetData>();
            if (sheetData == null || !sheetData.Elements<Row>().Any()) return;

            // Find last row and last column
            var maxRow = sheetData.Elements<Row>().Max(r => (int)r.RowIndex!.Value);
            var lastCol = sheetData.Elements<Row>()
                .SelectMany(r => r.Elements<Cell>())
                .Select(c => GetColumnIndex(c.CellReference?.Value ?? ""))
                .DefaultIfEmpty(0)
                .Max();

            if (maxRow < 1 || lastCol < 1) return;

            var lastColName = GetColumnName(lastCol);
            // The range always starts at A1, so row 1 is taken as the header row even if data
            // begins further right or lower.
            var reference = $"A1:{lastColName}{maxRow}";

            // Table ids are numbered across the whole workbook. Example: two tables already
            // present on any sheets gives id 3. The sum counts existing parts, so gaps left by
            // removed tables are not reused.
            uint tableId = (uint)(doc.WorkbookPart!.WorksheetParts.Sum(w => w.TableDefinitionParts.Count()) + 1);
            // Table names allow only letters, digits and underscores here. Example: "Sales 2x"
            // becomes "Sales_2x", and with id 3 the table is "Sales_2x_Table3".
            var sanitizedSheet = System.Text.RegularExpressions.Regex.Replace(sheetName, "[^A-Za-z0-9_]", "_");
            string tableName = $"{sanitizedSheet}_Table{tableId}";

            // Build header names from first row
            var headerRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == 1);
            var columnNames = new List<string>();
            int expectedIndex = 1;
            if (headerRow != null)
            {
                // Preserve column order by index space, exclude blank headers
                var headerCells = headerRow.Elements<Cell>()
                    .Select(c => new { Cell = c, Index = GetColumnIndex(c.CellReference?.Value ?? "") })
                    .Where(x => x.Index > 0 && x.Index <= lastCol)
                    .OrderBy(x => x.Index);

                foreach (var hc in headerCells)
                {
                    // Fill any missing columns
                    for (; expectedIndex < hc.Index; expectedIndex++)
                        columnNames.Add($"Column{expectedIndex}");

                    // A header cell with no value is named after its own column. expectedIndex
                    // equals hc.Index at this point.
                    var headerText = GetCellValue(hc.Cell, doc.WorkbookPart!) ?? $"Column{expectedIndex}";
                    columnNames.Add(headerText);
                    expectedIndex++;
                }
            }

            // Fill trailing columns without a header cell
            for (; expectedIndex <= lastCol; expectedIndex++)
                columnNames.Add($"Column{expectedIndex}");

            AddTableToRange(wsPart, tableId, reference, columnNames.ToArray(), tableName);
        }

        public static void AddTableToRange(WorksheetPart wsPart, uint tableId, string reference, string[] columnNames, string tableName = null, bool showRowStripes = false)
        {
            if (string.IsNullOrEmpty(tableName))
                tableName = $"Table{tableId}";

            // The relationship id is derived from tableId, so calling this twice with the same id
            // on one worksheet would request a duplicate id.
            var tablePart = wsPart.AddNewPart<TableDefinitionPart>($"rIdTable_{tableId}");

            var table = new Table()
            {
                Id = tableId,
                Name = tableName,
                DisplayName = tableName,
                Reference = reference,
                TotalsRowShown = false
            };
            // The xr3 prefix must be declared on the table root before any column carries an
            // xr3:uid attribute, or the attribute is written under an undeclared prefix.
            table.AddNamespaceDeclaration("xr3", "http://schemas.microsoft.com/office/spreadsheetml/2016/revision3"); // required

            // AutoFilter
            var autoFilter = new AutoFilter { Reference = reference };

            // TableColumns
            var tableColumns = new TableColumns { Count = (uint)columnNames.Length };
            uint columnId = 1;

            // Track used names to avoid duplicates
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawName in columnNames)
            {
                string colName = rawName;
                int suffix = 1;
                // Ensure unique column names
                while (!usedNames.Add(colName))
                {
                    suffix++;
                    colName = $"{rawName}_{suffix}";
                }

                var col = new TableColumn
                {
                    Id = columnId,
                    Name = colName
                };

                // Add xr3:uid attribute
                col.SetAttribute(new OpenXmlAttribute("xr3", "uid", "http://schemas.microsoft.com/office/spreadsheetml/2016/revision3",
                    "{" + Guid.NewGuid().ToString().ToUpper() + "}"));

                tableColumns.Append(col);
                columnId++;
            }

            // TableStyleInfo (must be last)
            var styleInfo = new TableStyleInfo
            {
                Name = "TableStyleMedium2",
                ShowFirstColumn = false,
                ShowLastColumn = false,
                ShowRowStripes = showRowStripes,
                ShowColumnStripes = false
            };

            // Child order matters in the table schema: autoFilter, then tableColumns, then
            // tableStyleInfo. Appending in any other order produces a part the schema rejects.
            table.Append(autoFilter);
            table.Append(tableColumns);
            table.Append(styleInfo);

            tablePart.Table = table;

            // Add relationship to worksheet
            var tableParts = wsPart.Worksheet.GetFirstChild<TableParts>();
            if (tableParts == null)
            {
                tableParts = new TableParts();
                // TableParts is appended at the end of the worksheet, which fits the schema only
                // while nothing that must follow it is already present.
                wsPart.Worksheet.Append(tableParts);
            }
            tableParts.Append(new TablePart() { Id = wsPart.GetIdOfPart(tablePart) });
            // The count attribute must be updated by hand after each added table part.
            tableParts.Count = (uint)tableParts.ChildElements.Count;
        }


        private partial class SharedStringCache
        {
            private readonly SharedStringTable _sharedStringTable;
            private readonly Dictionary<string, int> _stringCache;
        }

        
        // Dictionary of built-in number formats
        private static readonly Dictionary<uint, string> BuiltInFormats = new Dictionary<uint, string>()
{
    { 0, "General" },
    { 1, "0" },
    { 2, "0.00" },
    { 3, "#,##0" },
    { 4, "#,##0.00" },
    { 5, "$#,##0_);($#,##0)" },
    { 6, "$#,##0_);[Red]($#,##0)" },
    { 7, "$#,##0.00_);($#,##0.00)" },
    { 8, "$#,##0.00_);[Red]($#,##0.00)" },
    { 9, "0%" },
    { 10, "0.00%" },
    { 11, "0.00E+00" },
    { 12, "# ?/?" },
    { 13, "# ??/??" },
    { 14, "m/d/yyyy" },
    { 15, "d-mmm-yy" },
    { 16, "d-mmm" },
    { 17, "mmm-yy" },
    { 18, "h:mm AM/PM" },
    { 19, "h:mm:ss AM/PM" },
    { 20, "h:mm" },
    { 21, "h:mm:ss" },
    { 22, "m/d/yyyy h:mm" },
    { 37, "#,##0_);(#,##0)" },
    { 38, "#,##0_);[Red](#,##0)" },
    { 39, "#,##0.00_);(#,##0.00)" },
    { 40, "#,##0.00_);[Red](#,##0.00)" },
    { 41, "_(* #,##0_);_(* (#,##0);_(* \"-\"_);_(@_)" },
    { 42, "_(\"$\"* #,##0_);_(\"$\"* (#,##0);_(* \"-\"_);_(@_)" },
    { 43, "_(* #,##0.00_);_(* (#,##0.00);_(* \"-\"??_);_(@_)" },
    { 44, "_(\"$\"* #,##0.00_);_(\"$\"* (#,##0.00);_(* \"-\"??_);_(@_)" },
    { 45, "mm:ss" },
    { 46, "[h]:mm:ss" },
    { 47, "mmss.0" },
    { 48, "##0.0E+0" },
    { 49, "@" },
    { 50, "m/d/yyyy" },
    { 51, "d-mmm-yy" },
    { 52, "d-mmm" },
    { 53, "mmm-yy" },
    { 54, "h:mm" },
    { 55, "h:mm:ss" },
    { 56, "h:mm AM/PM" },
    { 57, "h:mm:ss AM/PM" },
    { 58, "m/d/yyyy h:mm" },
    { 59, "0" },
    { 60, "0.00" },
    { 61, "#,##0" },
    { 62, "#,##0.00" },
    { 63, "$#,##0_);($#,##0)" },
    { 64, "$#,##0.00_);($#,##0.00)" },
    { 65, "mm:ss" },
    { 66, "[h]:mm:ss" },
    { 67, "mmss.0" },
    { 68, "m/d/yyyy" },
    { 69, "d-mmm-yy" },
    { 70, "d-mmm" },
    { 71, "mmm-yy" },
    { 72, "h:mm" },
    { 73, "h:mm:ss" },
    { 74, "h:mm AM/PM" },
    { 75, "h:mm:ss AM/PM" },
    { 76, "m/d/yyyy h:mm" },
    { 77, "mm:ss" },
    { 78, "[h]:mm:ss" },
    { 79, "mmss.0" },
    { 80, "0.000" },
    { 81, "#,##0.00_);(#,##0.00)" },
    { 82, "m/d/yyyy" },
    { 83, "d-mmm-yy" },
    { 84, "d-mmm" },
    { 85, "mmm-yy" },
    { 86, "h:mm" },
    { 87, "h:mm:ss" },
    { 88, "h:mm AM/PM" },
    { 89, "h:mm:ss AM/PM" },
    { 90, "m/d/yyyy h:mm" },
    { 91, "mm:ss" },
    { 92, "[h]:mm:ss" },
    { 93, "mmss.0" },
    { 94, "0.000" },
    { 95, "#,##0" },
    { 96, "#,##0.00" },
    { 97, "$#,##0_);($#,##0)" },
    { 98, "$#,##0.00_);($#,##0.00)" },
    { 99, "@" },

    { 100, "General" }, { 101, "General" }, { 102, "General" }, { 103, "General" },
    { 104, "General" }, { 105, "General" }, { 106, "General" }, { 107, "General" },
    { 108, "General" }, { 109, "General" }, { 110, "General" }, { 111, "General" },
    { 112, "General" }, { 113, "General" }, { 114, "General" }, { 115, "General" },
    { 116, "General" }, { 117, "General" }, { 118, "General" }, { 119, "General" },
    { 120, "General" }, { 121, "General" }, { 122, "General" }, { 123, "General" },
    { 124, "General" }, { 125, "General" }, { 126, "General" }, { 127, "General" },
    { 128, "General" }, { 129, "General" }, { 130, "General" }, { 131, "General" },
    { 132, "General" }, { 133, "General" }, { 134, "General" }, { 135, "General" },
    { 136, "General" }, { 137, "General" }, { 138, "General" }, { 139, "General" },
    { 140, "General" }, { 141, "General" }, { 142, "General" }, { 143, "General" },
    { 144, "General" }, { 145, "General" }, { 146, "General" }, { 147, "General" },
    { 148, "General" }, { 149, "General" }, { 150, "General" }, { 151, "General" },
    { 152, "General" }, { 153, "General" }, { 154, "General" }, { 155, "General" },
    { 156, "General" }, { 157, "General" }, { 158, "General" }, { 159, "General" },
    { 160, "General" }, { 161, "General" }, { 162, "General" }, { 163, "General" }
};


        public class TemplateFormulaInfo
        {
            public int ColumnIndex { get; set; }                 // 1-based
            public uint RowIndex { get; set; }                    // 1-based
            public uint? StyleIndex { get; set; }                // optional
            public bool IsTableCalculatedColumn { get; set; }
            public string HeaderName { get; set; } = string.Empty; // table calc column header text
            public string CellReference { get; set; } = string.Empty;  // e.g., "C2"
            public string FormulaText { get; set; } = string.Empty;     // as found (may have leading '=')
        }




    }
}
