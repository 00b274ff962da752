using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;



namespace Fast.Logic;

public partial class OpenXmlHelper
{
    /// <summary>
    /// Builds the one stylesheet that report generators address by cell-format index, so appending,
    /// removing or reordering any CellFormat below shifts every index after it and restyles
    /// existing reports. The child elements are appended in the order SpreadsheetML requires:
    /// numFmts, fonts, fills, borders, cellStyleXfs, cellXfs, cellStyles, dxfs, tableStyles.
    /// Spreadsheet applications may reject or repair a file whose stylesheet children are out of
    /// that order.
    /// </summary>
    private static Stylesheet GetUniversalStylesheet()
    {
        Stylesheet stylesheet = new Stylesheet();

        // Create the NumberingFormats for custom formats
        var numberingFormats = new NumberingFormats();

        // Dictionary to track which formats have been added and their ID
        var formatIds = new Dictionary<string, uint>();

        // Start custom format IDs from 164
        uint nextFormatId = 164u;

        // IDs below 164 are reserved for built-in number formats, which is why custom IDs start at
        // 164. Each format string is a dictionary key, so adding a duplicate string throws here
        // rather than creating a second ID.
        formatIds.Add("#,##0.00;-#,##0.00", nextFormatId++);         // ID 164
        formatIds.Add("#,##0;-#,##0", nextFormatId++);               // ID 165
        formatIds.Add("$#,##0.00;($#,##0.00)", nextFormatId++);      // ID 166
        formatIds.Add("$#,##0;($#,##0)", nextFormatId++);            // ID 167
        formatIds.Add("0.00%", nextFormatId++);                       // ID 168
        formatIds.Add("mm/dd/yyyy", nextFormatId++);                 // ID 169
        formatIds.Add("mmm yyyy", nextFormatId++);                   // ID 170
        formatIds.Add("mm/dd/yyyy hh:mm AM/PM", nextFormatId++);     // ID 171

        // Add numbering formats to the Stylesheet
        foreach (var format in formatIds)
        {
            // Each entry's ID is its key's value, so the IDs run 164 to 171 no matter what order
            // the formats are written in.
            numberingFormats.Append(new NumberingFormat
            {
                NumberFormatId = format.Value,
                FormatCode = format.Key
            });
        }

        // Count is derived from the appended children so it cannot drift from the list when a
        // format is added or removed.
        numberingFormats.Count = (uint)numberingFormats.ChildElements.Count; // Set the count of number formats
        // The numbering formats element must be the first child of the stylesheet.
        stylesheet.Append(numberingFormats);

        // Define Fonts
        var fonts = new Fonts();

        // Font 0: Default font
        fonts.Append(new Font(
            new FontSize { Val = 10 },
            new FontName { Val = "Arial" }
        ));

        // Font 1: Bold
        fonts.Append(new Font(
            new Bold()
        ));

        // Font 2: Bold, size 11
        fonts.Append(new Font(
            new FontSize { Val = 11 },
            new Bold()
        ));

        // Font 3: Bold italic, size 11
        fonts.Append(new Font(
            new FontSize { Val = 11 },
            new Bold(),
            new Italic()
        ));

        // Font 4: Green
        fonts.Append(new Font(
            new Color { Rgb = "FF008000" }
        ));

        // Font 5: Bold green
        fonts.Append(new Font(
            new Bold(),
            new Color { Rgb = "FF008000" }
        ));

        // Font 6: Bold, size 10
        fonts.Append(new Font(
            new FontSize { Val = 10 },
            new Bold()
        ));

        // Font indexes are positional: CellFormat.FontId 0 to 6 refer to the fonts in the order
        // appended above. Inserting a font shifts every later FontId.
        fonts.Count = (uint)fonts.ChildElements.Count;
        // Fonts follow numFmts in the required element order.
        stylesheet.Append(fonts);

        // Define Fills
        var fills = new Fills();

        // Fill 0: No fill (default)
        fills.Append(new Fill(new PatternFill { PatternType = PatternValues.None }));

        // Fill 1: Gray125 pattern
        fills.Append(new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));

        // Fill 2: Blue for header
        fills.Append(new Fill(new PatternFill
        {
            PatternType = PatternValues.Solid,
            ForegroundColor = new ForegroundColor { Rgb = "FFADD8E6" }
        }));

        // Fill 3: Yellow
        fills.Append(new Fill(new PatternFill
        {
            PatternType = PatternValues.Solid,
            ForegroundColor = new ForegroundColor { Rgb = "FFFFFACD" }
        }));

        // Fill 4: Grey
        fills.Append(new Fill(new PatternFill
        {
            PatternType = PatternValues.Solid,
            ForegroundColor = new ForegroundColor { Rgb = "FFD3D3D3" }
        }));

        // The first two fills are None and Gray125 because spreadsheet applications treat fill
        // slots 0 and 1 as reserved. Custom fills therefore start at index 2, and the FillId
        // values below depend on that layout.
        fills.Count = (uint)fills.ChildElements.Count;
        // Fills follow fonts in the required element order.
        stylesheet.Append(fills);

        // Define the Borders
        var borders = new Borders();

        // Default border: No borders
        borders.Append(new Border());

        // Border 1: Thin border on all sides
        borders.Append(new Border
        {
            LeftBorder = new LeftBorder { Style = BorderStyleValues.Thin, Color = new Color { Auto = true } },
            RightBorder = new RightBorder { Style = BorderStyleValues.Thin, Color = new Color { Auto = true } },
            TopBorder = new TopBorder { Style = BorderStyleValues.Thin, Color = new Color { Auto = true } },
            BottomBorder = new BottomBorder { Style = BorderStyleValues.Thin, Color = new Color { Auto = true } },
            DiagonalBorder = new DiagonalBorder()
        });

        // Border 2: Thick border on all sides
        borders.Append(new Border
        {
            LeftBorder = new LeftBorder { Style = BorderStyleValues.Thick, Color = new Color { Auto = true } },
            RightBorder = new RightBorder { Style = BorderStyleValues.Thick, Color = new Color { Auto = true } },
            TopBorder = new TopBorder { Style = BorderStyleValues.Thick, Color = new Color { Auto = true } },
            BottomBorder = new BottomBorder { Style = BorderStyleValues.Thick, Color = new Color { Auto = true } },
            DiagonalBorder = new DiagonalBorder()
        });

        // Border 0 is the empty border that every CellFormat below uses. Borders 1 and 2 are
        // defined but no CellFormat here references them.
        borders.Count = (uint)borders.ChildElements.Count;
        // Borders follow fills and come before cellStyleXfs.
        stylesheet.Append(borders);

        // Define Cell Formats
        CellFormats cellFormats;
        // The cell style formats (cellStyleXfs) must come after borders and before the cell
        // formats. A single empty entry is enough because only the "Normal" style refers to it.
        var cellStyleFormats = new CellStyleFormats();

        var cellStyleFormat = new CellFormat();

        cellStyleFormats.Append(cellStyleFormat);  // Add the empty CellFormat to CellStyleFormats

        // Add <cellStyleFormats> to the stylesheet after borders
        cellStyleFormats.Count = (uint)cellStyleFormats.ChildElements.Count;
        stylesheet.Append(cellStyleFormats);

        // Index 0 stays an empty CellFormat because cells with no style index use format 0. It
        // shows as General with font 0, fill 0 and border 0.
        cellFormats = new CellFormats();

        // Index 0: General (default)
        cellFormats.Append(new CellFormat());

        // Index 1-8: Custom number formats
        foreach (var format in formatIds)
        {
            // Cell-format indexes 1 to 8 follow the dictionary's enumeration order, which matches
            // insertion order here. Index n + 1 therefore carries format ID 164 + n. For example,
            // "0.00%" is ID 168 at index 5, and "mm/dd/yyyy" is ID 169 at index 6. A new format
            // added to the dictionary lands at index 9 and pushes the Bold style and everything
            // after it up by one.
            cellFormats.Append(new CellFormat
            {
                NumberFormatId = format.Value,
                FontId = 0,          // Font 0 (default)
                FillId = 0,          // No fill
                BorderId = 0,        // No border
                ApplyNumberFormat = true, // Apply the number format
            });
        }

        // Index 9: Bold
        cellFormats.Append(new CellFormat
        {
            FontId = 1,          // Font 1 (Bold)
            FillId = 0,          // No fill
            BorderId = 0,        // No border
            ApplyFont = true,  // Apply the bold font

        });

        // Index 10: For the heading cell style with left-aligned text
        cellFormats.Append(new CellFormat
        {
            FontId = 2,            // Bold font, size 11
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Left }, // Left aligned
            ApplyFont = true,
            ApplyAlignment = true
        });

        // Index 11: For subtitle without wrapped text
        cellFormats.Append(new CellFormat
        {
            FontId = 3,            // Use bold and italic font
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            Alignment = new Alignment { WrapText = false, Horizontal = HorizontalAlignmentValues.Left }, // No text wrapping
            ApplyFont = true,
            ApplyAlignment = true
        });


        // Index 12: For the column header style with blue background and bold font
        cellFormats.Append(new CellFormat
        {
            FontId = 2,            // Use bold font
            FillId = 2,            // Blue fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Left }, // Left aligned
            ApplyFont = true,
            ApplyFill = true,
            ApplyAlignment = true
        });

        // Index 13: For bold group header data style
        cellFormats.Append(new CellFormat
        {
            FontId = 1,            // Use bold font
            FillId = 3,            // Yellow fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Left }, // Left aligned
            ApplyFont = true,      // Apply the custom font
            ApplyFill = true,      // Apply the fill
            ApplyAlignment = true
        });

        // Index 14: Grey fill
        cellFormats.Append(new CellFormat
        {
            FontId = 0,
            FillId = 4,            // Grey fill
            BorderId = 0,
            ApplyFill = true
        });

        // Index 15: Default font, no fill, no border
        cellFormats.Append(new CellFormat
        {
            FontId = 0,
            FillId = 0,
            BorderId = 0,        // No border
            ApplyBorder = false
        });

        // Index 16: Default font, no fill, no border
        cellFormats.Append(new CellFormat
        {
            FontId = 0,
            FillId = 0,
            BorderId = 0,        // No border
            ApplyBorder = false
        });

        // Index 17: Row total data style (bold font, no fill, no border)
        cellFormats.Append(new CellFormat
        {
            FontId = 1,            // Use bold font (defined in Fonts)
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            ApplyFont = true,
            ApplyBorder = false,
        });

        // Index 18: Horizontal group data style (default font, centered and wrapped)
        cellFormats.Append(new CellFormat
        {
            FontId = 0,            // Default font
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center, WrapText = true },
            ApplyAlignment = true
        });

        // Index 19: Bold green font, centered and wrapped
        cellFormats.Append(new CellFormat
        {
            FontId = 5,            // Bold green font
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center, WrapText = true },
            ApplyFont = true,
            ApplyAlignment = true
        });

        // Index 20: Whole number format - No borders
        cellFormats.Append(new CellFormat
        {
            NumberFormatId = formatIds["#,##0;-#,##0"],
            FontId = 0,
            FillId = 0,
            BorderId = 0,
            ApplyNumberFormat = true,
            ApplyBorder = false,
        });

        // Index 21: Whole number format - No borders
        cellFormats.Append(new CellFormat
        {
            NumberFormatId = formatIds["#,##0;-#,##0"],
            FontId = 0,
            FillId = 0,
            BorderId = 0,
            ApplyNumberFormat = true,
            ApplyBorder = false,
        });

        // Index 22: Whole number format with grey fill - No borders
        cellFormats.Append(new CellFormat
        {
            NumberFormatId = formatIds["#,##0;-#,##0"],
            FontId = 0,
            FillId = 4,
            BorderId = 0,
            ApplyNumberFormat = true,
            ApplyFill = true,
            ApplyBorder = false,
        });

        // Index 23:
        cellFormats.Append(new CellFormat
        {
            FontId = 5,            // Bold green font
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center, WrapText = true },
            ApplyFont = true,
            ApplyBorder = false,
            ApplyAlignment = true,
        });
        // Index 24:
        cellFormats.Append(new CellFormat
        {
            FontId = 1,            // Use bold font (defined in Fonts)
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Left },
            ApplyFont = true,
            ApplyAlignment = true
        });

        // Index 25:
        cellFormats.Append(new CellFormat
        {
            FontId = 6,            // Bold font, size 10
            FillId = 3,            // Yellow fill (defined in Fills)
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center },
            ApplyFont = true,
            ApplyFill = true,
            ApplyAlignment = true,
        });

        // Index 26:
        cellFormats.Append(new CellFormat
        {
            FontId = 0,            // Default font
            FillId = 3,            // Yellow fill (defined in Fills)
            BorderId = 0,          // No border
            ApplyFill = true,
        });

        // Index 27:
        cellFormats.Append(new CellFormat
        {
            FontId = 2,            // Bold font, size 11
            FillId = 3,            // Yellow fill (defined in Fills)
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Left },
            ApplyFont = true,
            ApplyFill = true,
            ApplyAlignment = true,
        });

        // Index 28:
        cellFormats.Append(new CellFormat
        {
            FontId = 2,            // Bold font, size 11
            FillId = 3,            // Yellow fill (defined in Fills)
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center },
            ApplyFont = true,
            ApplyFill = true,
            ApplyAlignment = true,
        });

        // Index 29:
        cellFormats.Append(new CellFormat
        {
            NumberFormatId = formatIds["#,##0;-#,##0"],
            FontId = 0,            // Default font
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center },
            ApplyNumberFormat = true,
            ApplyBorder = false,
        });

        // Index 30: 
        cellFormats.Append(new CellFormat
        {
            NumberFormatId = formatIds["#,##0;-#,##0"],
            FontId = 1,            // Use bold font (defined in Fonts)
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center },
            ApplyFont = true,
            ApplyNumberFormat = true,
            ApplyBorder = false,
        });

        // Index 31: 
        cellFormats.Append(new CellFormat
        {
            NumberFormatId = formatIds["#,##0;-#,##0"],
            FontId = 0,            // Default font
            FillId = 4,            // Grey fill (defined in Fills)
            BorderId = 0,          // No border
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Center, WrapText = true },
            ApplyNumberFormat = true,
            ApplyFill = true,
            ApplyAlignment = true,
        });

        // Index 32:
        cellFormats.Append(new CellFormat
        {
            NumberFormatId = formatIds["#,##0;-#,##0"],
            FontId = 1,            // Use bold font (defined in Fonts)
            FillId = 0,            // No fill
            BorderId = 0,          // No border
            ApplyFont = true,
            ApplyNumberFormat = true,
            ApplyBorder = false,
        });

        // Index 33:
        cellFormats.Append(new CellFormat
        {
            NumberFormatId = formatIds["#,##0;-#,##0"],
            FontId = 0,            // Default font
            FillId = 4,            // Grey fill (defined in Fills)
            BorderId = 0,          // No border
            ApplyNumberFormat = true,
            ApplyFill = true,
        });

        // Add count property
        cellFormats.Count = (uint)cellFormats.ChildElements.Count;
        // Count is taken from the children, so it matches the 34 formats appended (indexes 0 to
        // 33). The cellXfs element must precede cellStyles.
        stylesheet.Append(cellFormats);

        // Define CellStyles
        var cellStyles = new CellStyles();

        // FormatId 0 points at the single entry in cellStyleFormats. BuiltinId 0 marks the
        // built-in "Normal" style, which applications expect to exist.
        cellStyles.Append(new CellStyle
        {
            Name = "Normal",
            FormatId = 0,
            BuiltinId = 0
        });

        // Add the <cellStyles> element to the stylesheet
        cellStyles.Count = (uint)cellStyles.ChildElements.Count;
        // cellStyles goes after cellXfs and before dxfs to keep the required element order.
        stylesheet.Append(cellStyles);

        // Add the <dxfs> element and <tableStyles> element to the stylesheet
        stylesheet.Append(new DifferentialFormats());  // This adds the <dxfs> element
        // Empty dxfs and tableStyles elements are appended last, after cellStyles, in schema
        // order.
        stylesheet.Append(new TableStyles());  // This adds the <tableStyles> element

        // A new Stylesheet instance is built on every call, so callers can attach it to a workbook
        // part without sharing elements between documents.
        return stylesheet;
    }
}
