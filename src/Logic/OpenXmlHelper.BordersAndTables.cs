/*
 * Writes cell styles, outline borders and Excel table definitions into a worksheet of an OpenXML
 * spreadsheet. Cells are looked up or created through GetOrCreateCell, and GetCellsInRange yields
 * them lazily for a rectangular block. Style changes all go through a shared StylesheetCache: a
 * cell format or border is cloned, the clone is edited and added back, and the cell's StyleIndex
 * is pointed at the returned index. AddTableToSheet works out the used range, a workbook-wide
 * table id, a table name and header names from row 1, then passes them to AddTableToRange, which
 * builds the table part and links it from the worksheet.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Fast.Logic
{
    public partial class OpenXmlHelper
    {
        // Helper: Get/create a cell at (rowIndex, colIndex) (1-based)
        private static Cell GetOrCreateCell(SheetData sheetData, int rowIndex, int colIndex, bool keepOrder = true)
        {
            // The cell reference is the column name followed by the row number, and it is the only
            // key used to find an existing cell.
            Row row = GetOrCreateRow(sheetData, (uint)rowIndex, keepOrder);
            string colName = GetColumnName(colIndex);
            string cellReference = colName + rowIndex;

            // The comparison ignores case, so an existing lowercase reference is reused instead of
            // being duplicated.
            var cell = row.Elements<Cell>().FirstOrDefault(c =>
                string.Equals(c.CellReference, cellReference, StringComparison.OrdinalIgnoreCase));
            if (cell is not null) return cell;

            cell = new Cell() { CellReference = cellReference };
            if (keepOrder)
            {
                // Inserting before the first cell with a higher column index keeps the row sorted
                // by column. Example: a row holding columns 1 and 4 gets a new column 2 placed
                // before column 4.
                var refCell = row.Elements<Cell>().FirstOrDefault(c =>
                    GetColumnIndex(c.CellReference?.Value ?? "") > colIndex);
                if (refCell is not null) row.InsertBefore(cell, refCell);
                else row.Append(cell);
            }
            else
            {
                // Appending skips the scan, but the row can end up out of column order if a lower
                // column is added later.
                row.Append(cell);
            }

            return cell;
        }

        /// <summary>
        /// Switches the cell to the format at styleIndex but keeps the border of its current
        /// format. Example: the current format has BorderId 3 and the new one has BorderId 0, so
        /// the clone gets BorderId 3 with ApplyBorder, and its new index is stored on the cell.
        /// </summary>
        private static void ApplyStyleWithPreservedBorder(Cell cell, uint styleIndex, StylesheetCache cache)
        {
            CellFormat format = cache.GetCellFormatClone(styleIndex);

            // A cell with no StyleIndex takes the new format unchanged.
            if (cell.StyleIndex != null)
            {
                var original = cache.GetCellFormatClone(cell.StyleIndex.Value);
                if (original.BorderId != null)
                {
                    format.BorderId = original.BorderId.Value;
                    format.ApplyBorder = true;
                }
            }

            cell.StyleIndex = cache.AddCellFormat(format);
        }


        /// <summary>
        /// Lazy iterator, so each cell is created only when enumerated, in row-major order.
        /// Example: startRow 2, startCol 3 and a 2x2 size visit (2,3), (2,4), (3,3), (3,4). A count
        /// of zero or less yields nothing.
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
            Cell cell = InsertCell(colIndex, rowIndex, wsPart, value); // creates/writes value

            // Styling runs after the value is written, so the border that is kept is the one the
            // cell has once InsertCell returns.
            ApplyStyleWithPreservedBorder(cell, styleIndex, stylesheetCache);
        }

        // Style all cells in a range
        public static void ApplyStyleToRangeWithPreservedBorder(WorksheetPart wsPart, StylesheetCache stylesheetCache, int startRow, int startCol, int rowCount, int colCount, uint styleIndex)
        {
            // A worksheet without SheetData throws instead of getting an empty one.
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
                // The iterator yields only cells, so the position is read back from each cell's
                // reference to test it against the range edges.
                int rowIndex = (int)GetRowIndex(cell.CellReference);
                int colIndex = GetColumnIndex(cell.CellReference);

                bool isTop = rowIndex == startRow;
                bool isBottom = rowIndex == endRow;
                bool isLeft = colIndex == startCol;
                bool isRight = colIndex == endCol;

                // Interior cells are skipped, so only the perimeter changes. A 3x3 range edits 8
                // cells, and a single-cell range sets all four sides on its one cell.
                if (isTop || isBottom || isLeft || isRight)
                {
                    // Get current format and clone
                    CellFormat currentFormat = stylesheetCache.GetCellFormatClone(cell.StyleIndex ?? 0);

                    // Get current border and clone
                    Border currentBorder = stylesheetCache.GetBorderClone(currentFormat.BorderId ?? 0);

                    // Apply border sides
                    if (isTop) currentBorder.TopBorder = new TopBorder { Style = borderStyle };
                    // Only edge sides are replaced. Sides the cloned border already had stay as
                    // they were, so existing inner borders survive.
                    if (isBottom) currentBorder.BottomBorder = new BottomBorder { Style = borderStyle };
                    if (isLeft) currentBorder.LeftBorder = new LeftBorder { Style = borderStyle };
                    if (isRight) currentBorder.RightBorder = new RightBorder { Style = borderStyle };

                    // Add the new border and update format
                    currentFormat.BorderId = stylesheetCache.AddBorder(currentBorder);
                    // The cloned format keeps its fill, font and number format, and only its
                    // border changes.
                    currentFormat.ApplyBorder = true;

                    // Apply the new format index to the cell
                    cell.StyleIndex = stylesheetCache.AddCellFormat(currentFormat);
                }
            }
        }


        /// <summary>
        /// ColumnName is recomputed from ColumnIndex on every read, so the two always agree.
        /// </summary>
        public class HeaderInfo
        {
            public required string Name { get; set; }
            public int ColumnIndex { get; set; }
            public uint StyleIndex { get; set; }
            public string ColumnName => GetColumnName(ColumnIndex);
        }


        // Adds an Excel Table definition for a given sheet and range
        public static void AddTableToSheet(SpreadsheetDocument doc, string sheetName)
        {
            // An unknown sheet, missing SheetData or a sheet with no rows returns without adding a
            // table.
            var wsPart = GetWorksheetPartByName(doc, sheetName);
            if (wsPart == null)
                return;

            var sheetData = wsPart.Worksheet.GetFirstChild<SheetData>();
            if (sheetData == null || !sheetData.Elements<Row>().Any()) return;

            // Find last row and last column
            var maxRow = sheetData.Elements<Row>().Max(r => (int)r.RowIndex!.Value);
            // The last column is the highest index found across all rows, so the table covers the
            // widest row. DefaultIfEmpty handles rows with no cells.
            var lastCol = sheetData.Elements<Row>()
                .SelectMany(r => r.Elements<Cell>())
                .Select(c => GetColumnIndex(c.CellReference?.Value ?? ""))
                .DefaultIfEmpty(0)
                .Max();

            // This catches rows that exist but contain no cell with a usable reference.
            if (maxRow < 1 || lastCol < 1) return;

            var lastColName = GetColumnName(lastCol);
            // The range always starts at A1, which makes row 1 the header row.
            var reference = $"A1:{lastColName}{maxRow}";

            // Table ids are unique across the whole workbook. Example: tables with ids 1 and 4
            // already present on any sheets give id 5. Gaps left by removed tables are not reused.
            uint tableId = doc.WorkbookPart!.WorksheetParts.SelectMany(w => w.TableDefinitionParts)
                .Select(t => t.Table?.Id?.Value ?? 0u).DefaultIfEmpty(0u).Max() + 1;
            // Table names allow only letters, digits and underscores here, and must not start with
            // a digit. Example: "Sales 2x" becomes "Sales_2x", and with id 3 the table is
            // "Sales_2x_Table3"; "2024" becomes "_2024".
            var sanitizedSheet = Regex.Replace(sheetName, "^(?=[0-9])|[^A-Za-z0-9_]", "_");
            string tableName = $"{sanitizedSheet}_Table{tableId}";

            // Build header names from first row
            var headerRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == 1);
            var columnNames = new List<string>();
            // expectedIndex is the next column still needing a name, which keeps exactly one name
            // per column from 1 to lastCol.
            int expectedIndex = 1;
            if (headerRow != null)
            {
                // Preserve column order by index space, exclude blank headers
                var headerCells = headerRow.Elements<Cell>()
                    .Select(c => new { Cell = c, Index = GetColumnIndex(c.CellReference?.Value ?? "") })
                    .Where(x => x.Index > 0 && x.Index <= lastCol)
                    .OrderBy(x => x.Index);

                // Gaps before each header cell get ColumnN placeholders. Example: header cells in
                // columns 1 and 3 with lastCol 4 give the header text, "Column2", the header text,
                // "Column4".
                foreach (var hc in headerCells)
                {
                    // Fill any missing columns
                    for (; expectedIndex < hc.Index; expectedIndex++)
                        columnNames.Add($"Column{expectedIndex}");

                    // At this point expectedIndex equals the cell's column, so an empty header
                    // falls back to its own ColumnN name.
                    var headerText = GetCellValue(hc.Cell, doc.WorkbookPart!) ?? $"Column{expectedIndex}";
                    columnNames.Add(headerText);
                    expectedIndex++;
                }
            }

            // Fill trailing columns without a header cell
            for (; expectedIndex <= lastCol; expectedIndex++)
                columnNames.Add($"Column{expectedIndex}");

            // Names may still repeat here; AddTableToRange makes them unique.
            AddTableToRange(wsPart, tableId, reference, columnNames.ToArray(), tableName);
        }

        public static void AddTableToRange(WorksheetPart wsPart, uint tableId, string reference, string[] columnNames, string tableName = null, bool showRowStripes = false)
        {
            // A missing name falls back to "Table" plus the id.
            if (string.IsNullOrEmpty(tableName))
                tableName = $"Table{tableId}";

            // The relationship id is built from tableId, so it lines up with the table's Id.
            var tablePart = wsPart.AddNewPart<TableDefinitionPart>($"rIdTable_{tableId}");

            var table = new Table()
            {
                Id = tableId,
                Name = tableName,
                DisplayName = tableName,
                Reference = reference,
                TotalsRowShown = false
            };
            table.AddNamespaceDeclaration("xr3", "http://schemas.microsoft.com/office/spreadsheetml/2016/revision3"); // required

            // AutoFilter
            var autoFilter = new AutoFilter { Reference = reference };

            // TableColumns
            var tableColumns = new TableColumns { Count = (uint)columnNames.Length };
            // Column ids run from 1 in the order the names are given.
            uint columnId = 1;

            // Track used names to avoid duplicates
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Duplicates are compared case-insensitively and get numbered suffixes. Example:
            // "Name", "name", "Name" become "Name", "name_2", "Name_3", because "Name_2" clashes
            // with "name_2".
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

                // Each column also gets a fresh random xr3:uid, so running the build twice gives
                // different uids.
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

            // Children are appended in the order autoFilter, tableColumns, styleInfo, which the
            // table element requires.
            table.Append(autoFilter);
            table.Append(tableColumns);
            table.Append(styleInfo);

            // The table part holds nothing until this assignment; the worksheet link is added
            // next.
            tablePart.Table = table;

            // Add relationship to worksheet
            var tableParts = wsPart.Worksheet.GetFirstChild<TableParts>();
            // TableParts is created on first use and appended at the end of the worksheet.
            if (tableParts == null)
            {
                tableParts = new TableParts();
                wsPart.Worksheet.Append(tableParts);
            }
            tableParts.Append(new TablePart() { Id = wsPart.GetIdOfPart(tablePart) });
            // Count is recalculated from the children, so it stays correct as more tables are
            // added to the sheet.
            tableParts.Count = (uint)tableParts.ChildElements.Count;
        }


        private partial class SharedStringCache
        {
            private readonly SharedStringTable _sharedStringTable;
            private readonly Dictionary<string, int> _stringCache;
        }

        
        /// <summary>
        /// Plain property bag with no behaviour. CellReference and the 1-based RowIndex and
        /// ColumnIndex are set separately, so nothing here keeps them consistent.
        /// </summary>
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
