/*
 * Reads the formulas in a template sheet's second row, names them by the header text in the first
 * row, and writes them into the data rows of another sheet with their row numbers shifted for each
 * row. GetTemplateFormulaInfo rebuilds shared formulas through AdjustSharedFormula and uses
 * IsCellInTable to flag cells in table calculated columns. The TemplateFormulaInfo list it returns
 * is what ApplyTemplateFormulas consumes, rewriting each target row with AdjustFormula. The other
 * helpers add SheetData or SheetViews in worksheet schema order, freeze the header row, build a
 * DataTable from a model list and save every part of a document.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Text.RegularExpressions;

namespace Fast.Logic;

/// <summary>
///  Helper methods for working with OpenXML
/// </summary>
public partial class OpenXmlHelper
{
    #region geting formula from templates files
    /// <summary>
    ///  get formula from template file
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="sheetName"></param>
    /// <returns></returns>
    public static List<TemplateFormulaInfo> GetTemplateFormulaInfo(SpreadsheetDocument doc, string sheetName)
    {
        // Every early exit below returns this empty list, so a missing workbook, sheet, part,
        // SheetData or second row gives no formulas rather than an exception.
        List<TemplateFormulaInfo> formulas = [];
        if (doc.WorkbookPart?.Workbook == null)
        {
            return formulas;
        }

        var wbPart = doc.WorkbookPart;
        var sheet = wbPart.Workbook.Descendants<Sheet>()
            .FirstOrDefault(s => s.Name == sheetName);

        if (sheet == null || sheet.Id?.Value == null)
        {
            return formulas;
        }

        // The sheet's relationship id has to resolve to a WorksheetPart; a chartsheet or a broken
        // id ends the search.
        if (!wbPart.TryGetPartById(sheet.Id.Value, out var part) || part is not WorksheetPart wsPart)
        {
            return formulas;
        }

        var sheetData = wsPart.Worksheet.GetFirstChild<SheetData>();
        if (sheetData == null)
        {
            return formulas;
        }

        // Maps each table display name to the names of its columns that carry a
        // CalculatedColumnFormula; tables without such columns are left out.
        Dictionary<string, HashSet<string>> tableCalcColsByTable = [];

        if (wsPart.TableDefinitionParts != null)
        {
            foreach (var tdp in wsPart.TableDefinitionParts)
            {
                if (tdp.Table?.DisplayName == null || tdp.Table.TableColumns == null)
                {
                    continue;
                }

                // Column names are compared case-insensitively, so a header "Total" matches a
                // table column "TOTAL" in the lookup further down.
                HashSet<string> calcCols = new(StringComparer.OrdinalIgnoreCase);
                foreach (var col in tdp.Table.TableColumns.Elements<TableColumn>())
                {
                    if (col.Name != null &&
                        col.GetFirstChild<CalculatedColumnFormula>() != null)
                    {
                        calcCols.Add(col.Name.Value!);
                    }
                }

                if (calcCols.Any())
                {
                    // Keyed by display name, so a later table with the same display name replaces
                    // the earlier entry.
                    tableCalcColsByTable[tdp.Table.DisplayName!] = calcCols;
                }
            }
        }

        // Column index to header text from row 1; cells whose value can't be read fall back to
        // "Column_" plus the index, the same name used for columns with no header cell.
        Dictionary<int, string> colIndexToHeaderName = [];

        var headerRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == 1);
        if (headerRow != null)
        {
            foreach (var headerCell in headerRow.Elements<Cell>().Where(c => c.CellReference?.Value != null))
            {
                int colIndex = GetColumnIndex(headerCell.CellReference!.Value!);
                string headerName = GetCellValue(headerCell, wbPart) ?? $"Column_{colIndex}";
                colIndexToHeaderName[colIndex] = headerName;
            }
        }

        // Row 2 is the template row; only formulas found there are collected.
        var templateRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == 2);
        if (templateRow == null)
        {
            return formulas;
        }

        // Shared index to the master cell of a shared formula, the cell that holds the formula
        // text; only masters inside row 2 are recorded.
        Dictionary<uint, Cell> sharedMaster = [];
        foreach (var c in templateRow.Elements<Cell>())
        {
            uint? si = c.CellFormula?.SharedIndex?.Value;
            string? fx = c.CellFormula?.Text;
            bool isMaster = si != null && !string.IsNullOrEmpty(fx);
            if (isMaster)
            {
                sharedMaster[si!.Value] = c;
            }
        }

        // Second pass, so a dependent cell can find its master even when the master comes later in
        // the row.
        foreach (var cell in templateRow.Elements<Cell>())
        {
            string? cellRef = cell.CellReference?.Value;
            if (cellRef == null)
            {
                continue;
            }

            string? formulaText = cell.CellFormula?.Text;
            uint? sharedIndex = cell.CellFormula?.SharedIndex?.Value;

            Cell? master = null;
            // A dependent cell has a shared index but no text; when its master is not in row 2 the
            // text stays empty and the cell is skipped below.
            bool needsResolve = sharedIndex != null &&
                                string.IsNullOrEmpty(formulaText) &&
                                sharedMaster.TryGetValue(sharedIndex.Value, out master);

            if (needsResolve)
            {
                formulaText = AdjustSharedFormula(master!, cellRef);
            }

            if (string.IsNullOrEmpty(formulaText))
            {
                continue;
            }

            int colIndex = GetColumnIndex(cellRef);
            // Matching this name against the table's calculated column set is only correct when
            // the header text equals the table column name.
            string columnName = colIndexToHeaderName.TryGetValue(colIndex, out string? name)
                ? name
                : $"Column_{colIndex}";

            bool isTableCalc = false;

            // Takes the first table whose range contains the cell; a cell outside every table is
            // never marked as a calculated column.
            var tdp = wsPart.TableDefinitionParts
                ?.FirstOrDefault(tdp => IsCellInTable(cellRef, tdp.Table?.Reference?.Value));
            if (tdp?.Table?.DisplayName != null)
            {
                string tableName = tdp.Table.DisplayName!;
                if (tableCalcColsByTable.TryGetValue(tableName, out var calcCols) &&
                    calcCols.Contains(columnName))
                {
                    isTableCalc = true;
                }
            }

            // RowIndex is always 2 here, which ApplyTemplateFormulas uses as the base for its row
            // offset.
            formulas.Add(new TemplateFormulaInfo
            {
                HeaderName = columnName,
                CellReference = cellRef,
                FormulaText = formulaText,
                ColumnIndex = colIndex,
                RowIndex = templateRow.RowIndex!.Value,
                StyleIndex = cell.StyleIndex?.Value,
                IsTableCalculatedColumn = isTableCalc
            });
        }

        return formulas;
    }

    /// <summary>
    /// Rebuilds a dependent's formula by shifting the master's references by the column and row
    /// distance between the two cells. For example, master B2 with "A2+B2" and target D3 give
    /// offsets 2 and 1: the first pass turns the letters into "C2+D2" and the second turns the
    /// digits into "C3+D3".
    /// </summary>
    private static string AdjustSharedFormula(Cell masterCell, string targetCellRef)
    {
        string? masterFormula = masterCell?.CellFormula?.Text;
        if (masterFormula == null)
        {
            return string.Empty;
        }

        // A master with no reference falls back to an empty string, which is passed to the index
        // helpers unchanged.
        string masterRef = masterCell?.CellReference?.Value ?? string.Empty;
        int masterColIndex = GetColumnIndex(masterRef);
        uint masterRowIndex = GetRowIndex(masterRef);

        var targetColIndex = GetColumnIndex(targetCellRef);
        var targetRowIndex = GetRowIndex(targetCellRef);

        int colOffset = targetColIndex - masterColIndex;
        int rowOffset = (int)(targetRowIndex - masterRowIndex);

        // Matches column letters not preceded by "$" that are followed by digits, and only when
        // those digits are not followed by a word character or "(", so references such as $A2 keep
        // their column.
        string adjustedFormula = Regex.Replace(
            masterFormula,
            @"(?<!\$)([A-Z]{1,3})(?=\d+(?![\w(]))",
            match =>
            {
                string colRef = match.Value;
                int colIndex = GetColumnIndex(colRef);
                return GetColumnName(colIndex + colOffset);
            });

        // Adds the row offset to every digit run not directly preceded by "$", including digits
        // inside references that were already shifted in the step above.
        adjustedFormula = Regex.Replace(
            adjustedFormula,
            @"(?<!\$)(\d+)",
            match =>
            {
                int row = int.Parse(match.Value);
                return (row + rowOffset).ToString(System.Globalization.CultureInfo.InvariantCulture);
            });

        return adjustedFormula;
    }

    /// <summary>
    /// Checks whether a cell lies inside a table's range such as "A1:D10", with all four bounds
    /// inclusive.
    /// </summary>
    private static bool IsCellInTable(string cellReference, StringValue? tableReference)
    {
        if (tableReference == null || tableReference.Value == null)
        {
            return false;
        }

        // A range without exactly one colon, such as a single-cell reference, counts as not
        // containing the cell.
        var parts = tableReference.Value.Split(':');
        if (parts.Length != 2)
        {
            return false;
        }

        var cellColIndex = GetColumnIndex(cellReference);
        var cellRowIndex = GetRowIndex(cellReference);
        var startColIndex = GetColumnIndex(parts[0]);
        var startRowIndex = GetRowIndex(parts[0]);
        var endColIndex = GetColumnIndex(parts[1]);
        var endRowIndex = GetRowIndex(parts[1]);

        return cellRowIndex >= startRowIndex && cellRowIndex <= endRowIndex &&
               cellColIndex >= startColIndex && cellColIndex <= endColIndex;
    }
    #endregion

    #region apply formula
    /// <summary>
    /// Apply template formula to new sheet data body
    /// </summary>
    /// <param name="targetSheetData"></param>
    /// <param name="templateFormulas"></param>
    /// <param name="dataRowCount"></param>
    public static void ApplyTemplateFormulas(SheetData targetSheetData, List<TemplateFormulaInfo> templateFormulas, int dataRowCount)
    {
        // With an empty formula list the target rows are left untouched.
        if (templateFormulas.Count == 0)
        {
            return;
        }

        // A count of zero or less still fills one data row, row 2.
        if (dataRowCount <= 0)
        {
            dataRowCount = 1;
        }

        // Row 1 holds headers, so data rows run from 2 to count + 1; a count of 3 covers rows 2 to
        // 4.
        uint lastDataRowIndex = (uint)(dataRowCount + 1);

        // Columns that receive a formula; any existing cell in these columns is dropped when the
        // row is rebuilt.
        HashSet<int> formulaColIndexes = [.. templateFormulas.Select(f => f.ColumnIndex)];

        // Duplicate RowIndex values make ToDictionary throw, and rows without an index are
        // excluded by the filter.
        var rowsByIndex = targetSheetData.Elements<Row>()
            .Where(r => r.RowIndex?.Value >= 2)
            .ToDictionary(r => r.RowIndex!.Value);

        // Formula text containing a digit followed by "_" or "Plus" is copied into every row
        // unchanged instead of being shifted.
        var symbolNames = new Regex("\\d_|\\dPlus");

        // Rows absent from the target are skipped; no new Row is created for them.
        for (uint rowIndex = 2; rowIndex <= lastDataRowIndex; rowIndex++)
        {
            if (!rowsByIndex.TryGetValue(rowIndex, out var targetRow))
            {
                continue;
            }

            List<(Cell cell, int colIndex)> newFormulaCells = new(templateFormulas.Count);
            foreach (var formula in templateFormulas)
            {
                if (string.IsNullOrEmpty(formula.FormulaText))
                {
                    continue;
                }

                string currentColName = GetColumnName(formula.ColumnIndex);
                string currentCellRef = currentColName + rowIndex.ToString();

                string currentFormulaText;
                if (symbolNames.IsMatch(formula.FormulaText))
                {
                    currentFormulaText = formula.FormulaText;
                }
                else
                {
                    // The template row is 2, so row 5 gets an offset of 3 and "A2" becomes "A5".
                    var rowDiff = (int)(rowIndex - formula.RowIndex);
                    currentFormulaText = AdjustFormula(formula.FormulaText, rowDiff);
                }
                // The new cell carries only the formula and the template style, with no cached
                // value.
                var formulaCell = new Cell
                {
                    CellReference = currentCellRef,
                    CellFormula = new CellFormula(currentFormulaText)
                };

                if (formula.StyleIndex.HasValue)
                {
                    formulaCell.StyleIndex = formula.StyleIndex.Value;
                }
                newFormulaCells.Add((formulaCell, formula.ColumnIndex));
            }

            // Keeps cells whose reference yields a positive column index and whose column is not
            // taken over by a formula.
            var existingCells = targetRow.Elements<Cell>()
                .Select(c => (cell: c, colIndex: GetColumnIndex(c.CellReference?.Value ?? string.Empty)))
                .Where(c => c.colIndex > 0 && !formulaColIndexes.Contains(c.colIndex));

            // Sorting by column index keeps the cells in left-to-right order, which the
            // spreadsheet format requires inside a row.
            var newRowChildren = existingCells
                .Concat(newFormulaCells)
                .OrderBy(c => c.colIndex)
                .Select(c => c.cell)
                .ToList();

            // The cells are removed and appended again in sorted order; non-cell children of the
            // row stay in place.
            targetRow.RemoveAllChildren<Cell>();
            targetRow.Append(newRowChildren);
        }
    }

    /// <summary>
    /// change row cell formula row index
    /// </summary>
    /// <param name="formula"></param>
    /// <param name="rowIncrement"></param>
    /// <returns></returns>
    private static string AdjustFormula(string formula, int rowIncrement)
    {
        string result = formula;
        // Lookbehind and RightToLeft select only the unanchored row digits that follow column
        // letters, so with rowIncrement 3, "A2+$B$2+C$2" becomes "A5+$B$2+C$2". Digits followed
        // by a letter, "_" or "(" end a function name, as in LOG10(A2), and stay.
        var cellRefRegex = new Regex(@"(?<=\$?[A-Z]+)(?<!\$)[0-9]+(?![\w(])", RegexOptions.RightToLeft);
        var matchesRight = cellRefRegex.Matches(result);
        foreach (Match m in matchesRight)
        {
            string originalRowNum = m.Value;
            int rowNum = int.Parse(originalRowNum);
            int newRowNum = rowNum + rowIncrement;
            string replacementValue = newRowNum.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Matches are visited from right to left, so replacing a number with one of a
            // different length never moves the indexes of matches still waiting on the left.
            result = result.Remove(m.Index, m.Length).Insert(m.Index, replacementValue);
        }

        return result;
    }
    #endregion

    #region sets
    /// <summary>
    ///  Ensure sheet data exist in new sheet template
    /// </summary>
    /// <param name="wsPart"></param>
    /// <returns></returns>
    public static SheetData EnsureSheetDataExists(WorksheetPart wsPart)
    {
        // Returns the existing SheetData, or creates one and places it where the worksheet schema
        // expects it: after cols, sheetFormatPr or sheetViews, in that order of preference.
        var sheetData = wsPart.Worksheet.GetFirstChild<SheetData>();
        if (sheetData == null)
        {
            sheetData = new SheetData();

            var columns = wsPart.Worksheet.GetFirstChild<Columns>();
            if (columns != null)
            {
                wsPart.Worksheet.InsertAfter(sheetData, columns);
            }
            else
            {
                var sheetFormatProps = wsPart.Worksheet.GetFirstChild<SheetFormatProperties>();
                if (sheetFormatProps != null)
                {
                    wsPart.Worksheet.InsertAfter(sheetData, sheetFormatProps);
                }
                else
                {
                    var sheetViews = wsPart.Worksheet.GetFirstChild<SheetViews>();
                    if (sheetViews != null)
                    {
                        wsPart.Worksheet.InsertAfter(sheetData, sheetViews);
                    }
                    else
                    {
                        wsPart.Worksheet.AppendChild(sheetData);
                    }
                }
            }
        }
        return sheetData;
    }

    /// <summary>
    /// Convert a list of items of model type into data table
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="items"></param>
    /// <returns></returns>
    public static System.Data.DataTable ToDataTable<T>(List<T> items)
    {
        // The table is named after the model type; an empty list gives a table with columns but no
        // rows.
        var tb = new System.Data.DataTable(typeof(T).Name);

        System.Reflection.PropertyInfo[] props = typeof(T).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        foreach (var prop in props)
        {
            // A [Column] attribute's Name overrides the property name; two properties resolving to
            // the same name make Columns.Add throw.
            var columnAttribute = (System.ComponentModel.DataAnnotations.Schema.ColumnAttribute?)System.Attribute.GetCustomAttribute(prop,
                typeof(System.ComponentModel.DataAnnotations.Schema.ColumnAttribute), false);

            string columnName = columnAttribute?.Name ?? prop.Name;

            // Nullable<T> is unwrapped to T because DataTable columns do not accept Nullable
            // types.
            Type propertyType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            tb.Columns.Add(columnName, propertyType);
        }

        foreach (var item in items)
        {
            // Values are taken in the same order as props, so each one lands in the column created
            // for that property.
            var values = new object[props.Length];
            for (var i = 0; i < props.Length; i++)
            {
                // Null property values are stored as DBNull, the DataTable representation of a
                // missing value.
                values[i] = props[i].GetValue(item, null) ?? DBNull.Value;
            }

            tb.Rows.Add(values);
        }
        return tb;
    }


    /// <summary>
    /// Freez top row
    /// </summary>
    /// <param name="worksheet"></param>
    public static void FreezeFirstRow(Worksheet worksheet)
    {
        // Existing views are removed first so the worksheet ends with exactly one SheetViews
        // element.
        var existingSheetViews = worksheet.Elements<SheetViews>().ToList();
        foreach (var sv in existingSheetViews)
        {
            sv.Remove();
        }

        var sheetViews = new SheetViews();

        var sheetView = new SheetView { WorkbookViewId = 0 };

        // Splits after the first row and freezes it; the lower pane, starting at A2, is the active
        // one.
        var pane = new Pane
        {
            VerticalSplit = 1,
            TopLeftCell = "A2",
            ActivePane = PaneValues.BottomLeft,
            State = PaneStateValues.Frozen
        };

        var selection = new Selection
        {
            Pane = PaneValues.BottomLeft,
            ActiveCell = "A2",
            SequenceOfReferences = new ListValue<StringValue> { InnerText = "A2" }
        };

        sheetView.Append(pane);
        sheetView.Append(selection);

        sheetViews.Append(sheetView);

        // SheetViews must come before sheetFormatPr, cols and sheetData in a worksheet, so it is
        // inserted before the first of them that exists.
        var sheetFormatProps = worksheet.GetFirstChild<SheetFormatProperties>();
        if (sheetFormatProps != null)
        {
            worksheet.InsertBefore(sheetViews, sheetFormatProps);
        }
        else
        {
            var columns = worksheet.GetFirstChild<Columns>();
            if (columns != null)
            {
                worksheet.InsertBefore(sheetViews, columns);
            }
            else
            {
                var sheetData = worksheet.GetFirstChild<SheetData>();
                if (sheetData != null)
                {
                    worksheet.InsertBefore(sheetViews, sheetData);
                }
                else
                {
                    worksheet.Append(sheetViews);
                }
            }
        }
    }
    #endregion

    #region SaveAllChanges
    /// <summary>
    /// Saves all pending changes within a spreadsheet document, ensuring that all worksheets, workbook,
    /// shared string tables, stylesheets, pivot table cache definitions, and the document itself are properly saved.
    /// </summary>
    /// <remarks>
    ///   Call this method after modifying the spreadsheet to ensure all changes are persisted to disk.
    /// However, granular saves of parts is more efficient for large spreadsheets with many parts, as it avoids unnecessary writes of unchanged parts.
    /// But this method is useful for small spreadsheets or when you want to ensure all changes are saved in one go.
    /// </remarks>
    /// <param name="doc">The SpreadsheetDocument instance whose changes are to be saved. Cannot be null.</param>
    public static void SaveAllChanges(SpreadsheetDocument doc)
    {
        // A null document throws, while a document with no workbook part returns without saving
        // anything.
        ArgumentNullException.ThrowIfNull(doc);
        WorkbookPart? workbookPart = doc.WorkbookPart;
        if (workbookPart == null)
        {
            return;
        }

        // Each part's DOM is written back to its stream before the package itself is saved.
        foreach (var worksheetPart in workbookPart.WorksheetParts)
        {
            worksheetPart.Worksheet.Save();
        }

        workbookPart.Workbook.Save();

        workbookPart.SharedStringTablePart?.SharedStringTable.Save();
        workbookPart.WorkbookStylesPart?.Stylesheet.Save();

        foreach (var cacheDef in workbookPart.PivotTableCacheDefinitionParts)
        {
            cacheDef.PivotCacheDefinition.Save();
        }

        // Saving the package comes last, after every part has written its content.
        doc.Save();
    }
    #endregion
}
