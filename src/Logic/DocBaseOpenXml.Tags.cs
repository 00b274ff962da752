/*
 * Finds the «Key» placeholders the subclass asks for and records, per key, the Run elements
 * holding them, so later replacement can go straight to those runs. FillDocKeyRuns scans the body
 * first, then each header part, then each footer part. For each section, ProcessParagraphsForKeys
 * first merges tags that are split across runs with CombineRunTags, then matches tags with
 * TagRegex. Matching runs are added to the shared docRunsByKey dictionary. Once every section is
 * scanned, a requested key with no run throws unless missing keys are ignored.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Fast.Logic
{
    public abstract partial class DocBaseOpenXml
    {
        /// <summary>
        /// The lazy match takes the shortest span from a « to the next », so "«A» and «B»" yields
        /// two matches rather than one.
        /// </summary>
        [GeneratedRegex("«.*?»")]
        private static partial Regex TagRegex();

        private void FillDocKeyRuns(HashSet<string> keysToFind, bool ignoreMissingKeys)
        {
            if (mainDocumentPart?.Document?.Body is null) { return; }

            var mainBodyParagraphs = mainDocumentPart.Document.Body.Descendants<Paragraph>();
            if (mainBodyParagraphs is not null) { ProcessParagraphsForKeys(mainBodyParagraphs, keysToFind); }

            foreach (var headerPart in mainDocumentPart.HeaderParts)
            {
                var headerParagraphs = headerPart.Header?.Descendants<Paragraph>();
                if (headerParagraphs is not null) { ProcessParagraphsForKeys(headerParagraphs, keysToFind); }
            }

            foreach (var footerPart in mainDocumentPart.FooterParts)
            {
                var footerParagraphs = footerPart.Footer?.Descendants<Paragraph>();
                if (footerParagraphs is not null) { ProcessParagraphsForKeys(footerParagraphs, keysToFind); }
            }

            // The check runs only after all three kinds of section are scanned, so a key that
            // appears only in a header or footer still counts as found.
            if (!ignoreMissingKeys)
            {
                foreach (string key in keysToFind)
                {
                    if (!docRunsByKey.ContainsKey(key))
                    {
                        throw new Exception("Could not find key {" + key + "} in template file.");
                    }
                }
            }
        }

        private void ProcessParagraphsForKeys(IEnumerable<Paragraph> paragraphs, HashSet<string> keysToFind)
        {
            // Runs are gathered across every paragraph of the section at once, so a tag still open
            // at the end of one paragraph takes in runs from the following paragraph.
            List<Run> allCurrentParagraphRuns = paragraphs.SelectMany(x => x.Elements<Run>()).ToList();
            CombineRunTags(allCurrentParagraphRuns);

            // paragraphs is a lazy Descendants query, so this second enumeration walks the tree
            // after the merged runs have been removed.
            foreach (Paragraph p in paragraphs)
            {
                List<Run> paragraphRuns = p.Elements<Run>().ToList();
                if (paragraphRuns.Count > 0)
                {
                    foreach (Run run in paragraphRuns)
                    {
                        // Reads every Text element of the run, not just the first, so a tag that
                        // sits across several Text elements of one run still matches.
                        string fullRunText = GetRunTextContent(run);
                        if (!string.IsNullOrEmpty(fullRunText))
                        {
                            MatchCollection tagMatches = TagRegex().Matches(fullRunText);
                            foreach (Match m in tagMatches.Cast<Match>())
                            {
                                // The key is the matched text with both guillemets stripped. A run
                                // holding the same tag twice is added to the list twice.
                                string key = m.Value.Replace("«", string.Empty).Replace("»", string.Empty);
                                if (keysToFind.Contains(key))
                                {
                                    // docRunsByKey ignores case, so two keys differing only in
                                    // case share one list.
                                    if (!docRunsByKey.ContainsKey(key))
                                    {
                                        docRunsByKey.Add(key, new List<Run>());
                                    }
                                    docRunsByKey[key].Add(run);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Word often splits «Key» across runs. Each run that opens a tag without closing it takes
        /// in the text of the following runs up to the first one closing it without opening another,
        /// and those runs are then removed. Only the first Text element of each run is read or
        /// extended.
        /// </summary>
        protected static void CombineRunTags(List<Run> runs)
        {
            Run? currentTagRun = null;
            List<Run> runsToRemove = new();

            foreach (Run r in runs)
            {
                var textElem = GetFirstTextElement(r);
                var textValue = textElem.Text ?? string.Empty;

                int idxOpeningBracket = textValue.LastIndexOf('«');
                int idxClosingBracket = textValue.LastIndexOf('»');

                // Trace with runs "Dear «Cust", "omer", "Name» x". The first run opens a tag (5 >
                // -1) and becomes the tag run. "omer" has no » and is appended. "Name» x" is
                // appended, and its close (4 > -1) ends the tag, leaving "Dear «CustomerName» x".
                // A run opening a tag while one is pending falls to the branches below and is
                // merged.
                if (idxOpeningBracket > idxClosingBracket && currentTagRun is null)
                {
                    currentTagRun = r;
                }
                else if (currentTagRun is not null && !textValue.Contains('»'))
                {
                    var currentTagTextElem = GetFirstTextElement(currentTagRun);
                    currentTagTextElem.Text += textValue;
                    runsToRemove.Add(r);
                }
                else if (currentTagRun is not null && textValue.Contains('»'))
                {
                    var currentTagTextElem = GetFirstTextElement(currentTagRun);
                    currentTagTextElem.Text += textValue;
                    runsToRemove.Add(r);
                    // A run containing » can still leave the tag open when its last « comes after
                    // its last », as in "x» «Y". The pending run then keeps absorbing the runs
                    // that follow.
                    if (idxClosingBracket > idxOpeningBracket)
                    {
                        currentTagRun = null;
                    }
                }
            }
            // Detaches the absorbed runs from the tree. Their own formatting goes with them, and
            // the merged text keeps the tag run's formatting.
            foreach (Run r in runsToRemove)
            {
                r.Remove();
            }
        }

        /// <summary>
        /// Appends an empty Text when the run has none, so callers can always read and extend it.
        /// This adds a Text to each Text-less run passed through CombineRunTags.
        /// </summary>
        private static Text GetFirstTextElement(Run run)
        {
            Text? textElem = run.Elements<Text>().FirstOrDefault();
            if (textElem is null)
            {
                textElem = new Text();
                run.AppendChild(textElem);
            }
            return textElem;
        }

        /// <summary>
        /// A null run or a run without text gives an empty string, which the caller skips.
        /// </summary>
        private static string GetRunTextContent(Run? run)
        {
            if (run is null) { return string.Empty; }
            var sb = new StringBuilder();
            var texts = run.Elements<Text>();
            foreach (var t in texts)
            {
                if (t is not null && t.Text is not null)
                {
                    sb.Append(t.Text);
                }
            }
            return sb.ToString();
        }
    }
}
