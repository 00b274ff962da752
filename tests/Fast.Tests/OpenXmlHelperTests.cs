/*
 * Builds workbooks in memory with the Open XML SDK, runs `OpenXmlHelper` on them, and reopens or
 * inspects the result. The checks cover cell values, number formats, tables, frozen panes, defined
 * names and the schema order of child elements. Export tests pass `ExportRow` lists to
 * `GetExportFileStream`. Report tests build a template, call `FillSheetForReport`,
 * `PostProcessingForReport` and `SaveAllChanges` in that order on one open document, then reread
 * the stream read-only. `Values` and `FormatCode` turn cells back into text and resolved format
 * codes. The second class takes no fixture and joins no collection, so xUnit may run it alongside
 * other classes.
 */
using System.ComponentModel.DataAnnotations;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Fast.Logic;

namespace Fast.Tests;

[Collection("Database")]
public class OpenXmlHelperTests
{
    public OpenXmlHelperTests(DatabaseFixture fixture)
    {
        // Resets the shared database before each test, as the other classes in the collection do.
        fixture.Reset();
    }

    /// <summary>
    /// The properties cover int, string, decimal, DateTime, DateOnly and double cells. The fourth
    /// comma-separated part of a `[Display]` Description is the display format: n2 and n0 map to
    /// spreadsheet codes, while "zz" is not recognized.
    /// </summary>
    public class ExportRow
    {
        /// <summary>
        /// Left out of the export because its name ends in "Id"; that shifts every other column one
        /// place left, so Counterparty lands in column A.
        /// </summary>
        public int DealId { get; set; }
        public string Counterparty { get; set; } = "";
        public decimal Bid { get; set; }
        [Display(Name = "Volume", Description = "volume,Volume,right,{0:n2}")]
        public decimal Volume { get; set; }
        public DateTime TradeDate { get; set; }
        public DateOnly Month { get; set; }
        [Display(Name = "Days Late", Description = "daysLate,Days Late,right,{0:n0}")]
        public int DaysLate { get; set; }
        public DateTime Modified { get; set; }
        [Display(Name = "Rate", Description = "rate,Rate,right,{0:zz}")]
        public double Rate { get; set; }
    }

    /// <summary>
    /// Two rows, so the table spans a header and two data rows, A1:H3.
    /// </summary>
    public static List<ExportRow> Rows() =>
    [
        new() { DealId = 7, Counterparty = "Acme Gas", Bid = 2.5m, Volume = 1234.5m, TradeDate = new DateTime(2026, 1, 15),
            Month = new DateOnly(2026, 2, 1), DaysLate = 30, Modified = new DateTime(2026, 1, 15, 13, 5, 0), Rate = 0.25 },
        new() { DealId = 8, Counterparty = "Beta Oil", Bid = 3m, Volume = 10m, TradeDate = new DateTime(2026, 3, 2),
            Month = new DateOnly(2026, 4, 1), DaysLate = 0, Modified = new DateTime(2026, 3, 2), Rate = 1 },
    ];

    /// <summary>
    /// Reads every row's cells through `GetCellValue`, giving each call the `WorkbookPart`, so the
    /// assertions compare plain strings whatever way a cell stores its text.
    /// </summary>
    private static List<List<string?>> Values(SpreadsheetDocument doc, Worksheet sheet) =>
        sheet.GetFirstChild<SheetData>()!.Elements<Row>()
            .Select(r => r.Elements<Cell>().Select(c => OpenXmlHelper.GetCellValue(c, doc.WorkbookPart!)).ToList()).ToList();

    /// <summary>The number format code of a cell's style; null for General.</summary>
    private static string? FormatCode(SpreadsheetDocument doc, Cell cell)
    {
        // A missing `StyleIndex` counts as 0, the first cell format. Its `NumberFormatId` is then
        // looked up among the custom numbering formats; built-in ids have no entry there, so they
        // give null too.
        var styles = doc.WorkbookPart!.WorkbookStylesPart!.Stylesheet;
        var id = styles.CellFormats!.Elements<CellFormat>().ElementAt((int)(cell.StyleIndex?.Value ?? 0)).NumberFormatId?.Value ?? 0;
        return styles.NumberingFormats?.Elements<NumberingFormat>().FirstOrDefault(x => x.NumberFormatId! == id)?.FormatCode;
    }

    [Fact]
    public void GetExportFileStream_GivesWorkbookWithHeaderRowsTableFrozenRowAndFittedColumns()
    {
        // The whole workbook comes back as one stream, which is opened read-only below.
        using var stream = OpenXmlHelper.GetExportFileStream(Rows());

        using var doc = SpreadsheetDocument.Open(stream, false);
        var sheetPart = doc.WorkbookPart!.WorksheetParts.Single();
        Assert.Equal("Sheet1", doc.WorkbookPart.Workbook.Sheets!.Elements<Sheet>().Single().Name!.Value);
        var values = Values(doc, sheetPart.Worksheet);
        // DealId is left out by its suffix; Bid, which merely ends in "id" without the capital, stays.
        Assert.Equal(["Counterparty", "Bid", "Volume", "Trade Date", "Month", "Days Late", "Modified", "Rate"], values[0]);
        // One header row plus one row per item.
        Assert.Equal(3, values.Count);
        // Dates are stored as serial day numbers and shown as dates only through their style. That
        // is why `TradeDate` and `Month` read back as 46037 and 46054, and the decimal reads
        // 1234.5 without trailing zeros.
        Assert.Equal(["Acme Gas", "2.5", "1234.5", "46037", "46054", "30"], values[1].Take(6));
        Assert.Equal("Beta Oil", values[2][0]);

        var table = sheetPart.TableDefinitionParts.Single().Table;
        // Eight exported columns A to H, over the header and two data rows.
        Assert.Equal("A1:H3", table.Reference!.Value);
        Assert.Equal(values[0], table.TableColumns!.Elements<TableColumn>().Select(x => x.Name!.Value));
        var pane = sheetPart.Worksheet.Descendants<Pane>().Single();
        Assert.Equal(PaneStateValues.Frozen, pane.State!.Value);
        // With the split at A2, the header row stays visible while scrolling.
        Assert.Equal("A2", pane.TopLeftCell!.Value);
        var widths = sheetPart.Worksheet.GetFirstChild<Columns>()!.Elements<Column>().ToList();
        Assert.Equal(8, widths.Count);
        // One width per exported column, each kept within 3 to 50.
        Assert.All(widths, x => Assert.InRange(x.Width!.Value, 3, 50));
        // "Counterparty" in bold with filter-button room is wider than "Bid".
        Assert.True(widths[0].Width!.Value > widths[1].Width!.Value);
    }

    [Fact]
    public void Export_NumberFormats_ComeFromDisplayFormatFirstThenHeaderKeyword()
    {
        using var stream = OpenXmlHelper.GetExportFileStream(Rows());
        using var doc = SpreadsheetDocument.Open(stream, false);
        // `ElementAt(1)` is the first data row; the header row has no number formats to check.
        var row2 = doc.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Row>().ElementAt(1).Elements<Cell>().ToList();

        Assert.Null(FormatCode(doc, row2[0]));                        // text
        Assert.Null(FormatCode(doc, row2[1]));                        // a number without [Display] format
        Assert.Equal("#,##0.00", FormatCode(doc, row2[2]));           // [Display] {0:n2}
        Assert.Equal("m/d/yyyy", FormatCode(doc, row2[3]));           // header has "date"
        Assert.Equal("mmm yyyy", FormatCode(doc, row2[4]));           // header has "month"
        // "Days Late" holds "day", but its own [Display] format {0:n0} wins over the keyword.
        Assert.Equal("#,##0", FormatCode(doc, row2[5]));
        Assert.Equal("m/d/yyyy h:mm:ss AM/PM", FormatCode(doc, row2[6])); // header has "modified"
        Assert.Null(FormatCode(doc, row2[7]));                        // unknown Kendo format is ignored
    }

    [Fact]
    public void ColumnLettersAndIndexes_ConvertBothWays()
    {
        // Letters count in base 26 with no zero digit. For example ZZ = 26×26 + 26 = 702 and XFD =
        // 24×676 + 6×26 + 4 = 16384, the last column. The appended row digits must be ignored by
        // `GetColumnIndex`.
        foreach (var (name, index) in new[] { ("A", 1), ("Z", 26), ("AA", 27), ("AZ", 52), ("BA", 53), ("ZZ", 702), ("AAA", 703), ("XFD", 16384) })
        {
            Assert.Equal(name, OpenXmlHelper.GetColumnName(index));
            Assert.Equal(index, OpenXmlHelper.GetColumnIndex(name + "12"));
        }
        // The tuple is (row, column): AB is 1×26 + 2 = 28.
        Assert.Equal((12u, 28u), OpenXmlHelper.GetRowAndColumn("AB12"));
        // Index 0 has no letters, so the result is the empty string rather than an exception.
        Assert.Equal("", OpenXmlHelper.GetColumnName(0));
    }

    /// <summary>
    /// The properties map by name to the template headers Name, Qty and Price; there is no Total
    /// property, so column D is left to the template's formula.
    /// </summary>
    public class ReportRow
    {
        public string Name { get; set; } = "";
        public int Qty { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// A template as a spreadsheet program saves it: header row, one formula row, a table over
    /// both, calculation properties and a calculation chain.
    /// </summary>
    private static MemoryStream ReportTemplate()
    {
        // The stream outlives the document. Disposing the document at the end of the using block
        // writes the package into it.
        var stream = new MemoryStream();
        using (var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var wb = doc.AddWorkbookPart();
            wb.Workbook = new Workbook(new Sheets());
            OpenXmlHelper.InitializeBasicStylesheet(doc);
            var ws = OpenXmlHelper.GetOrCreateWorksheetPart(doc, "Deal Data");
            // `calcPr` is appended after `sheets`, as a spreadsheet program writes it; the later
            // test checks that `definedNames` is inserted before it.
            wb.Workbook.Append(new CalculationProperties { CalculationId = 191029 });
            var header = new Row { RowIndex = 1 };
            foreach (var (col, text) in new[] { ("A", "Name"), ("B", "Qty"), ("C", "Price"), ("D", "Total") })
                header.Append(new Cell { CellReference = col + "1", DataType = CellValues.String, CellValue = new CellValue(text) });
            var formulas = new Row { RowIndex = 2 };
            // A2 and B2 hold stale values for the fill to overwrite. D2 mixes relative references
            // (B2, C2) with an absolute one ($C$1), so copying down must move only the relative
            // ones.
            formulas.Append(new Cell { CellReference = "A2", DataType = CellValues.String, CellValue = new CellValue("old") },
                new Cell { CellReference = "B2", CellValue = new CellValue(9) },
                new Cell { CellReference = "D2", CellFormula = new CellFormula("B2*C2+$C$1*0") });
            ws.Worksheet.GetFirstChild<SheetData>()!.Append(header, formulas);
            OpenXmlHelper.AddTableToRange(ws, 1, "A1:D2", ["Name", "Qty", "Price", "Total"], "Deals");
            // A calculation chain naming D2 on sheet 1; after post-processing the report test
            // expects the part to be gone.
            wb.AddNewPart<CalculationChainPart>().CalculationChain = new CalculationChain(new CalculationCell { CellReference = "D2", SheetId = 1 });
        }
        // Rewound so `SpreadsheetDocument.Open` reads the package from the start.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void ReportFilling_FillsDataCopiesFormulasDownAndSetsTableAndDefinedName()
    {
        using var stream = ReportTemplate();
        var items = new List<ReportRow> { new() { Name = "A", Qty = 1, Price = 2 }, new() { Name = "B", Qty = 3, Price = 4 }, new() { Name = "C", Qty = 5, Price = 6 } };
        using (var doc = SpreadsheetDocument.Open(stream, true))
        {
            // The fill returns the formulas found in the template's data row. Post-processing
            // needs them and the item count to copy them down and to stretch the table and defined
            // name.
            var formulas = OpenXmlHelper.FillSheetForReport(doc, "Deal Data", items);
            OpenXmlHelper.PostProcessingForReport(doc, "Deal Data", formulas, items.Count);
            OpenXmlHelper.SaveAllChanges(doc);
        }

        stream.Position = 0;
        using var result = SpreadsheetDocument.Open(stream, false);
        var wb = result.WorkbookPart!;
        var ws = wb.WorksheetParts.Single();
        var rows = ws.Worksheet.GetFirstChild<SheetData>()!.Elements<Row>().ToList();
        // The header plus three item rows; the template's single formula row is reused as the
        // first of them.
        Assert.Equal(4, rows.Count);
        Assert.Equal(["A", "1", "2"], rows[1].Elements<Cell>().Take(3).Select(c => OpenXmlHelper.GetCellValue(c, wb)));
        Assert.Equal(["C", "5", "6"], rows[3].Elements<Cell>().Take(3).Select(c => OpenXmlHelper.GetCellValue(c, wb)));
        // Relative references follow each row (B2 → B3 → B4), while $C$1 stays fixed.
        Assert.Equal(["B2*C2+$C$1*0", "B3*C3+$C$1*0", "B4*C4+$C$1*0"],
            rows.Skip(1).Select(r => r.Elements<Cell>().Single(c => c.CellReference == $"D{r.RowIndex}").CellFormula!.Text));

        var table = ws.TableDefinitionParts.Single().Table;
        // The table and its autofilter both grow to the last data row: 1 header + 3 items = row 4.
        Assert.Equal("A1:D4", table.Reference!.Value);
        Assert.Equal("A1:D4", table.AutoFilter!.Reference!.Value);
        var definedName = wb.Workbook.DefinedNames!.Elements<DefinedName>().Single();
        // The name is the sheet name without its space plus "_Datasource". Its range quotes the
        // sheet name, because the name contains a space, and uses absolute references.
        Assert.Equal("DealData_Datasource", definedName.Name!.Value);
        Assert.Equal("'Deal Data'!$A$1:$D$4", definedName.Text);
        Assert.True(wb.Workbook.CalculationProperties!.FullCalculationOnLoad!.Value);
        Assert.True(wb.Workbook.WorkbookProperties!.RefreshAllConnections!.Value);
        // The stale calculation chain part is removed rather than kept.
        Assert.Null(wb.CalculationChainPart);
        Assert.NotNull(ws.Worksheet.Descendants<Pane>().SingleOrDefault());
        // The workbook's children stay in schema order: the defined names come before calcPr.
        var children = wb.Workbook.ChildElements.Select(x => x.LocalName).ToList();
        Assert.True(children.IndexOf("definedNames") < children.IndexOf("calcPr"), string.Join(",", children));
    }

    [Fact]
    public void FillSheet_WorkbookWithoutStylesAndWithRepeatedSharedStrings()
    {
        using var stream = new MemoryStream();
        using var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        doc.AddWorkbookPart().Workbook = new Workbook(new Sheets());
        // A workbook with no stylesheet and a shared string table holding "x" twice and an empty
        // entry, to check that the fill copes with duplicates.
        doc.WorkbookPart!.AddNewPart<SharedStringTablePart>().SharedStringTable =
            new SharedStringTable(new SharedStringItem(new Text("x")), new SharedStringItem(new Text("x")), new SharedStringItem(new Text("")));

        // The sheet "Data" does not exist yet; the fill creates it as the only worksheet.
        OpenXmlHelper.FillSheet(doc, "Data", Rows());

        var row2 = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>().ElementAt(1).Elements<Cell>().ToList();
        Assert.Equal("Acme Gas", OpenXmlHelper.GetCellValue(row2[0], doc.WorkbookPart));
        // Even without a stylesheet to start from, the date column ends up with its date format,
        // so one must have been created.
        Assert.Equal("m/d/yyyy", FormatCode(doc, row2[3]));
    }

    [Fact]
    public void SheetEdits_DateOverTextCell_InlineStringWidth_MergeOrder()
    {
        using var stream = new MemoryStream();
        using var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        // `AddEmptySheet` returns the `Worksheet` element; its owning part is what the cell
        // helpers take.
        var ws = OpenXmlHelper.AddEmptySheet(doc, "S");
        var part = ws.WorksheetPart!;

        OpenXmlHelper.InsertCell(1, 1, part, "text");
        // Writing a date over a text cell must clear the string `DataType`. A cell with no type is
        // numeric, so the serial number is read as a number that the date style can format.
        Assert.Null(OpenXmlHelper.InsertCell(1, 1, part, new DateTime(2026, 1, 15)).DataType);
        OpenXmlHelper.InsertCell(2, 1, part, "text");
        Assert.Null(OpenXmlHelper.InsertCell(2, 1, part, new DateOnly(2026, 1, 15)).DataType);

        // An inline string cell in column C, which auto-fit must measure like any other text.
        ws.GetFirstChild<SheetData>()!.Append(new Row(new Cell { CellReference = "C2", DataType = CellValues.InlineString,
            InlineString = new InlineString(new Text("A rather long inline text")) }) { RowIndex = 2 });
        OpenXmlHelper.AutoFitColumns(ws, doc.WorkbookPart);
        // Column C (`Min` 3) is widened for the long inline text rather than left at a narrow
        // default.
        Assert.True(ws.GetFirstChild<Columns>()!.Elements<Column>().Single(c => c.Min! == 3).Width!.Value > 15);

        // These children are appended in schema order, and `mergeCells` must fall between
        // `customSheetViews` and `pageMargins`.
        ws.Append(new SheetProtection(), new AutoFilter(), new CustomSheetViews(new CustomSheetView()), new PageMargins());
        OpenXmlHelper.MergeCells(part, "A1", "B1");
        // The merge is inserted at its schema position rather than appended, and `cols` from the
        // auto-fit sits before `sheetData`.
        Assert.Equal(["cols", "sheetData", "sheetProtection", "autoFilter", "customSheetViews", "mergeCells", "pageMargins"],
            ws.ChildElements.Select(e => e.LocalName));
    }

    [Fact]
    public void ApplyTemplateFormulas_FunctionNamesEndingInDigitsStay()
    {
        // The formula sits in column 3 of template row 2 and is copied into row 3.
        var sheetData = new SheetData(new Row { RowIndex = 2 }, new Row { RowIndex = 3 });
        OpenXmlHelper.ApplyTemplateFormulas(sheetData,
            [new OpenXmlHelper.TemplateFormulaInfo { ColumnIndex = 3, RowIndex = 2, FormulaText = "LOG10(A2)+HEX2DEC(B2)+ATAN2(A2,B2)" }], 2);
        // Only cell references shift. LOG10, HEX2DEC and ATAN2 end in digits but are function
        // names followed by "(", so they are left alone.
        Assert.Equal("LOG10(A3)+HEX2DEC(B3)+ATAN2(A3,B3)", sheetData.Descendants<Cell>().Last().CellFormula!.Text);
    }
}

public class OpenXmlHelperTemplateTests
{
    /// <summary>
    /// The same three rows as the report test, so tables end at row 4.
    /// </summary>
    private static readonly List<OpenXmlHelperTests.ReportRow> Items =
        [new() { Name = "A", Qty = 1, Price = 2 }, new() { Name = "B", Qty = 3, Price = 4 }, new() { Name = "C", Qty = 5, Price = 6 }];

    /// <summary>A one-sheet workbook "Deal Data" whose row 1 holds the given header cells.</summary>
    private static SpreadsheetDocument Template(MemoryStream stream, params (string Col, string Text)[] headers)
    {
        // The document is returned open; each caller's using disposes it.
        var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        // `fileVersion` comes first, so order checks can see that `workbookPr` is placed after it.
        doc.AddWorkbookPart().Workbook = new Workbook(new FileVersion { ApplicationName = "xl" }, new Sheets());
        OpenXmlHelper.InitializeBasicStylesheet(doc);
        var ws = OpenXmlHelper.GetOrCreateWorksheetPart(doc, "Deal Data");
        doc.WorkbookPart!.Workbook.Append(new CalculationProperties { CalculationId = 191029 });
        var header = new Row { RowIndex = 1 };
        foreach (var (col, text) in headers)
            header.Append(new Cell { CellReference = col + "1", DataType = CellValues.String, CellValue = new CellValue(text) });
        ws.Worksheet.GetFirstChild<SheetData>()!.Append(header);
        return doc;
    }

    /// <summary>
    /// Runs once with objects and once with a `DataTable`, because both fill paths must place
    /// columns the same way.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FillSheet_HeaderWithGap_AddsMissingColumnRightOfLastHeaderCell(bool fromDataTable)
    {
        using var stream = new MemoryStream();
        // The headers are Name in A and Price in C, leaving B empty; Qty has no header at all.
        using var doc = Template(stream, ("A", "Name"), ("C", "Price"));
        if (fromDataTable)
        {
            var data = new System.Data.DataTable();
            data.Columns.Add("Name");
            data.Columns.Add("Qty", typeof(int));
            data.Columns.Add("Price", typeof(decimal));
            data.Rows.Add("A", 1, 2m);
            OpenXmlHelper.FillSheet(doc, "Deal Data", data);
        }
        else
            OpenXmlHelper.FillSheet(doc, "Deal Data", Items.Take(1));

        var rows = doc.WorkbookPart!.WorksheetParts.Single().Worksheet.GetFirstChild<SheetData>()!.Elements<Row>().ToList();
        // Qty gets a new header in D, right of the last header cell, rather than filling the gap
        // in B.
        Assert.Equal(["A1", "C1", "D1"], rows[0].Elements<Cell>().Select(c => c.CellReference!.Value));
        Assert.Equal(["Name", "Price", "Qty"], rows[0].Elements<Cell>().Select(c => OpenXmlHelper.GetCellValue(c, doc.WorkbookPart)));
        Assert.Equal(["A2", "C2", "D2"], rows[1].Elements<Cell>().Select(c => c.CellReference!.Value));
        // Values follow the headers by name: Price 2 goes under C and Qty 1 under D.
        Assert.Equal(["A", "2", "1"], rows[1].Elements<Cell>().Select(c => OpenXmlHelper.GetCellValue(c, doc.WorkbookPart)));
    }

    [Fact]
    public void ReportFilling_TableRightOfColumnA_KeepsItsColumnsAndWorkbookStaysValid()
    {
        using var stream = new MemoryStream();
        using (var doc = Template(stream, ("A", "Note"), ("B", "Name"), ("C", "Price")))
        {
            // A table over B1:C2, right of a plain "Note" column in A.
            OpenXmlHelper.AddTableToRange(doc.WorkbookPart!.WorksheetParts.Single(), 1, "B1:C2", ["Name", "Price"], "Deals");
            var formulas = OpenXmlHelper.FillSheetForReport(doc, "Deal Data", Items);
            OpenXmlHelper.PostProcessingForReport(doc, "Deal Data", formulas, Items.Count);
            OpenXmlHelper.SaveAllChanges(doc);
        }

        stream.Position = 0;
        using var result = SpreadsheetDocument.Open(stream, false);
        var wb = result.WorkbookPart!;
        // "Note" in A1 stays outside the table.
        var table = wb.WorksheetParts.Single().TableDefinitionParts.Single().Table;
        // The table keeps starting at B and grows one column for Qty and down to row 4 for three
        // items.
        Assert.Equal("B1:D4", table.Reference!.Value);
        Assert.Equal(["Name", "Price", "Qty"], table.TableColumns!.Elements<TableColumn>().Select(x => x.Name!.Value));
        // The table's `count` attribute must match its three column elements.
        Assert.Equal(3u, table.TableColumns.Count!.Value);
        // workbookPr follows fileVersion, and definedNames precede calcPr.
        Assert.Equal(["fileVersion", "workbookPr", "sheets", "definedNames", "calcPr"], wb.Workbook.ChildElements.Select(x => x.LocalName));
        // The SDK validator reports no schema errors for the saved workbook.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(wb).Select(e => e.Description));
    }

    [Fact]
    public void SetFullCalculationOnLoad_WorkbookWithoutCalcPr_PutsItInSchemaOrder()
    {
        using var stream = new MemoryStream();
        using var doc = Template(stream, ("A", "Name"));
        var wb = doc.WorkbookPart!.Workbook;
        // Without `calcPr`, and with `fileRecoveryPr` (which the schema places after `calcPr`) at
        // the end, the helper must insert rather than append.
        wb.RemoveAllChildren<CalculationProperties>();
        wb.Append(new FileRecoveryProperties());
        OpenXmlHelper.SetFullCalculationOnLoad(doc);
        Assert.Equal(["fileVersion", "sheets", "calcPr", "fileRecoveryPr"], wb.ChildElements.Select(x => x.LocalName));
    }

    [Fact]
    public void AddTableToSheet_GivesUniqueIdAndNameStartingWithLetter()
    {
        using var stream = new MemoryStream();
        using var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        doc.AddWorkbookPart().Workbook = new Workbook(new Sheets());
        // A workbook whose only table has id 2, as left after table 1 was deleted.
        var old = OpenXmlHelper.GetOrCreateWorksheetPart(doc, "Old");
        old.Worksheet.GetFirstChild<SheetData>()!.Append(new Row(new Cell { CellReference = "A1", DataType = CellValues.String, CellValue = new CellValue("X") }) { RowIndex = 1 });
        OpenXmlHelper.AddTableToRange(old, 2, "A1:A1", ["X"]);
        var ws = OpenXmlHelper.GetOrCreateWorksheetPart(doc, "2024 Deals");
        ws.Worksheet.GetFirstChild<SheetData>()!.Append(
            new Row(new Cell { CellReference = "A1", DataType = CellValues.String, CellValue = new CellValue("Name") }) { RowIndex = 1 },
            new Row(new Cell { CellReference = "A2", DataType = CellValues.String, CellValue = new CellValue("x") }) { RowIndex = 2 });

        // Finds the sheet by name and puts a table over its used cells.
        OpenXmlHelper.AddTableToSheet(doc, "2024 Deals");

        var table = ws.TableDefinitionParts.Single().Table;
        Assert.Equal(3u, table.Id!.Value);
        // Spaces become underscores, and the name gets a leading underscore because the sheet name
        // starts with a digit. "_Table" and the id are then appended.
        Assert.Equal("_2024_Deals_Table3", table.Name!.Value);
        // The range covers the used cells, the header A1 and one data row A2.
        Assert.Equal("A1:A2", table.Reference!.Value);
    }
}
