/*
 * Base for Word documents generated from a template. The constructor reads the template bytes
 * through the file service into a private memory stream, opens them as an editable package, and
 * asks the subclass for its keys so the tag scan can index runs. Subclasses then fill the document
 * through SetText, SetTableCellText and the image setters, which edit the in-memory package, and
 * call the save members to write the result out. The memory stream, the package and the main part
 * share one lifetime, which Dispose ends.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Fast.Database.Models;
using Fast.Models.Enums;
using Fast.Shared.Logic.FileService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fast.Logic
{
    public abstract partial class DocBaseOpenXml : IDisposable
    {
        protected readonly Document doc;
        protected readonly WordprocessingDocument wordprocessingDocument;
        protected readonly MainDocumentPart mainDocumentPart;
        protected readonly MyDbContext db;
        protected readonly IFileService fileService;
        protected readonly string filesFolderName, templatesFolderName, signaturesFolderName, logosFolderName;
        /// <summary>
        /// Maps each key to the runs holding «key». It is filled once in the constructor, and
        /// lookups ignore case.
        /// </summary>
        protected readonly Dictionary<string, List<Run>> docRunsByKey = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Backs the open package, so it must stay open as long as wordprocessingDocument. Dispose
        /// closes it after the document.
        /// </summary>
        private readonly MemoryStream documentMemoryStream;
        private bool disposed;

        /// <summary>
        /// Called from the base constructor before the derived constructor body runs, so
        /// implementations cannot rely on fields the derived constructor sets.
        /// </summary>
        protected abstract HashSet<string> GetDocKeys();

        /// <summary>
        /// Also read during base construction, with the same limit on derived fields as GetDocKeys.
        /// </summary>
        protected abstract string TemplateFileName { get; }

        public DocBaseOpenXml(IFileService fileService, string filesFolderName, string templatesFolderName, string signaturesFolderName, string logosFolderName, bool ignoreMissingKeys)
        {
            this.fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
            // Creates the database context here, for subclasses to query.
            this.db = Fast.Shared.ProgramShared.CreateContext(false);
            this.filesFolderName = filesFolderName;
            this.templatesFolderName = templatesFolderName;
            this.signaturesFolderName = signaturesFolderName;
            this.logosFolderName = logosFolderName;

            this.documentMemoryStream = new MemoryStream();

            // The template is read with sharding off and copied into an expandable memory stream,
            // so edits never touch the stored file. The stream is rewound so Open reads from the
            // start.
            byte[] templateBytes = fileService.ReadAllBytes(templatesFolderName, TemplateFileName, false);
            documentMemoryStream.Write(templateBytes, 0, templateBytes.Length);
            documentMemoryStream.Position = 0;

            // Opened editable so SetText and the image setters can change parts in place.
            wordprocessingDocument = WordprocessingDocument.Open(documentMemoryStream, true);
            mainDocumentPart = wordprocessingDocument.MainDocumentPart;
            doc = mainDocumentPart.Document;

            // The key scan runs last because FillDocKeyRuns needs mainDocumentPart already set.
            HashSet<string> keysToFind = GetDocKeys();
            FillDocKeyRuns(keysToFind, ignoreMissingKeys);
        }

        public void SetText(string key, string textToSet, bool removeRowIfEmptyText = false)
        {
            // A null value blanks the tag instead of throwing.
            if (textToSet is null) { textToSet = string.Empty; }

            // Unknown keys return silently. A key that is not in GetDocKeys, or is absent from the
            // template when missing keys are ignored, makes the call a no-op.
            if (!this.docRunsByKey.TryGetValue(key, out List<Run>? runsForKey)) { return; }

            // Replacement works per Text element, so it relies on CombineRunTags having joined the
            // whole tag into one Text. Both the match and the replace ignore case.
            string fullKeyString = $"«{key}»";

            foreach (Run run in runsForKey)
            {
                List<Text> textElements = run.Elements<Text>().ToList();

                if (textElements.Count > 0)
                {
                    foreach (Text textElement in textElements)
                    {
                        if (textElement.Text is not null &&
                            textElement.Text.Contains(fullKeyString, StringComparison.OrdinalIgnoreCase))
                        {
                            textElement.Text = textElement.Text.Replace(fullKeyString, textToSet, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }

                // Runs after replacement, once per run. For example, SetText("Fee", " ", true)
                // blanks every «Fee» and then removes the innermost table row around each run. A
                // run outside any table stays in place.
                if (removeRowIfEmptyText && string.IsNullOrWhiteSpace(textToSet))
                {
                    RemoveParentRowOfRun(run);
                }
            }
        }

        /// <summary>
        /// Writes into the cell's first paragraph, run and Text element, creating each one when it
        /// is missing. Any further paragraphs, runs or Text elements are left as they are.
        /// </summary>
        protected static void SetTableCellText(TableCell tableCell, string text, bool bold = false, JustificationValues? alignment = null)
        {
            var paragraph = tableCell.Elements<Paragraph>().FirstOrDefault();
            if (paragraph is null)
            {
                paragraph = new Paragraph();
                tableCell.AppendChild(paragraph);
            }

            var run = paragraph.Elements<Run>().FirstOrDefault();
            if (run is null)
            {
                run = new Run();
                paragraph.AppendChild(run);
            }

            if (alignment.HasValue)
            {
                var paragraphProperties = paragraph.Elements<ParagraphProperties>().FirstOrDefault();
                if (paragraphProperties is null)
                {
                    paragraphProperties = new ParagraphProperties();
                    // Prepended because paragraph properties come first within a paragraph in
                    // WordprocessingML. Run properties go first in a run below for the same
                    // reason.
                    paragraph.PrependChild(paragraphProperties);
                }

                var justification = paragraphProperties.Elements<Justification>().FirstOrDefault();
                if (justification is null)
                {
                    justification = new Justification();
                    paragraphProperties.AppendChild(justification);
                }
                justification.Val = alignment.Value;
            }

            // Bold is only ever added, so passing false leaves an existing Bold element in place.
            if (bold)
            {
                var runProperties = run.Elements<RunProperties>().FirstOrDefault();
                if (runProperties is null)
                {
                    runProperties = new RunProperties();
                    run.PrependChild(runProperties);
                }

                var boldElement = runProperties.Elements<Bold>().FirstOrDefault();
                if (boldElement is null)
                {
                    boldElement = new Bold();
                    runProperties.AppendChild(boldElement);
                }
            }

            if (text is null) { text = ""; }

            var textElem = run.Elements<Text>().FirstOrDefault();
            if (textElem is null)
            {
                textElem = new Text();
                run.AppendChild(textElem);
            }

            // Replaces the first Text element's content as a whole, rather than substituting a tag
            // inside it.
            textElem.Text = text;
        }

        private static void RemoveParentRowOfRun(Run run)
        {
            TableRow? row = GetParentRowOfRun(run);
            row?.Remove();
        }

        /// <summary>
        /// Walks up the ancestors and returns the first TableRow, which is the innermost row when
        /// tables are nested. Returns null when the run is not in a table.
        /// </summary>
        private static TableRow? GetParentRowOfRun(Run run)
        {
            var parent = run.Parent;
            while (parent is not null)
            {
                if (parent is TableRow) { return (TableRow?)parent; }
                parent = parent.Parent;
            }
            return null;
        }

        protected void SetImage(string folderName, string fileName, string imageNameOrTitle)
        {
            // Empty arguments or a missing document leave everything unchanged.
            if (string.IsNullOrEmpty(folderName) || string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(imageNameOrTitle) || mainDocumentPart?.Document is null) { return; }

            // Picks the first Drawing whose DocProperties Name or Title equals imageNameOrTitle
            // exactly, with case-sensitive ==. When nothing matches, the template image stays.
            var drawing = mainDocumentPart.Document.Descendants<Drawing>()
                .Select(drawing => new { drawing, docProps = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().FirstOrDefault() })
                .Where(a => a.docProps?.Name?.Value == imageNameOrTitle || a.docProps?.Title?.Value == imageNameOrTitle)
                .Select(a => a.drawing)
                .FirstOrDefault();

            if (drawing is null) { return; }

            try
            {
                byte[] imageBytes = fileService.ReadAllBytes(folderName, fileName, false);
                ReplaceImageInDrawing(drawing, imageBytes);
            }
            catch (FileServiceFileNotFoundException)
            {
                // Only when the folder name contains "Signature" does a missing file fall back to
                // Sample.jpg in the same folder, and any failure of that fallback is swallowed. In
                // other folders a missing file leaves the template image, and other exceptions
                // propagate.
                if (folderName.Contains("Signature", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        byte[] imageBytes = fileService.ReadAllBytes(folderName, "Sample.jpg", false);
                        ReplaceImageInDrawing(drawing, imageBytes);
                    }
                    catch { }
                }
            }
        }

        protected void SetSignatureImage(string fileName, string imageNameOrTitle)
        {
            this.SetImage(this.signaturesFolderName, fileName, imageNameOrTitle);
        }

        protected void SetLogoImage(string fileName, string imageNameOrTitle)
        {
            this.SetImage(this.logosFolderName, fileName, imageNameOrTitle);
        }


        /// <summary>
        /// Swaps the bytes of the image part referenced by the drawing's first Blip. The drawing
        /// markup is unchanged, so size and position stay, and every drawing sharing that part
        /// shows the new image.
        /// </summary>
        private void ReplaceImageInDrawing(Drawing drawing, byte[] imageBytes)
        {
            var blip = drawing.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault();
            string? embedId = blip?.Embed?.Value;

            if (string.IsNullOrEmpty(embedId)) { return; }

            OpenXmlPart? imgPart = null;
            // GetPartById throws for an unknown relationship id, so that case is handled like a
            // missing part.
            try
            {
                imgPart = mainDocumentPart.GetPartById(embedId);
            }
            catch { }

            if (imgPart is null) { return; }

            // Parts that are not ImageParts are skipped. FeedData replaces the part's content
            // without changing its content type.
            var imagePart = imgPart as ImagePart;
            if (imagePart is not null)
            {
                using var ms = new MemoryStream(imageBytes);
                imagePart.FeedData(ms);
            }
        }

        /// <summary>
        /// Each format has three sections, positive;negative;zero, so negatives appear in
        /// parentheses with no minus sign. For example, n2 of -1234.5 gives (1,234.50). A null
        /// value gives an empty string, and an unlisted NumFormat throws. The group and decimal
        /// characters come from the current culture.
        /// </summary>
        protected static string FormatNum(decimal? num, NumFormat format)
        {
            if (num is null) { return ""; }

            switch (format)
            {
                case NumFormat.n0:
                    return num.Value.ToString("#,##0;(#,##0);0");
                case NumFormat.n1:
                    return num.Value.ToString("#,##0.0;(#,##0.0);0.0");
                case NumFormat.n2:
                    return num.Value.ToString("#,##0.00;(#,##0.00);0.00");
                case NumFormat.n3:
                    return num.Value.ToString("#,##0.000;(#,##0.000);0.000");
                case NumFormat.n4:
                    return num.Value.ToString("#,##0.0000;(#,##0.0000);0.0000");
                case NumFormat.n5:
                    return num.Value.ToString("#,##0.00000;(#,##0.00000);0.00000");
                // Currency formats put a literal "$ " before the number, negatives included, so c2
                // of -3 gives "$ (3.00)".
                case NumFormat.c2:
                    return num.Value.ToString("$ #,##0.00;$ (#,##0.00);$ 0.00");
                case NumFormat.c3:
                    return num.Value.ToString("$ #,##0.000;$ (#,##0.000);$ 0.000");
                case NumFormat.c4:
                    return num.Value.ToString("$ #,##0.0000;$ (#,##0.0000);$ 0.0000");
                case NumFormat.c5:
                    return num.Value.ToString("$ #,##0.00000;$ (#,##0.00000);$ 0.00000");
                // The % specifier multiplies by 100, so p2 expects a fraction: 0.0525 gives 5.25%.
                case NumFormat.p2:
                    return num.Value.ToString("#,##0.00%;(#,##0.00%);0.00%");
                case NumFormat.p3:
                    return num.Value.ToString("#,##0.000%;(#,##0.000%);0.000%");
                case NumFormat.p4:
                    return num.Value.ToString("#,##0.0000%;(#,##0.0000%);0.0000%");
                case NumFormat.p5:
                    return num.Value.ToString("#,##0.00000%;(#,##0.00000%);0.00000%");
                case NumFormat.p6:
                    return num.Value.ToString("#,##0.000000%;(#,##0.000000%);0.000000%");
                default:
                    throw new Exception($"Undefined format code: {format}");
            }
        }
    }
}
