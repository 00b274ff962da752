/*
 * Two caches that let spreadsheet code reuse or add shared strings, cell formats and borders by
 * index while building an Open XML workbook, without scanning the XML each time. Each cache loads
 * the part's existing entries once, keeps new entries in memory, and answers repeated requests for
 * equal content with the same index. New content reaches the document only when the owner calls
 * Save or CommitToStylesheet, so those calls must come after all lookups.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Linq;

namespace Fast.Logic
{
    public partial class OpenXmlHelper
    {

        private partial class SharedStringCache
        {
            /// <summary>
            /// Strings added since loading, in index order; they are not in the table until Save
            /// appends them.
            /// </summary>
            private readonly List<SharedStringItem> _newItems = new List<SharedStringItem>();

            /// <summary>Number of items in the table when it was loaded.</summary>
            private readonly int _loadedCount;


            /// <summary>
            /// Loading reads every item, so a table of N items gives new strings indexes starting
            /// at N.
            /// </summary>
            public SharedStringCache(SharedStringTable sst)
            {
                _sharedStringTable = sst;
                _loadedCount = sst.Elements<SharedStringItem>().Count();
                // Duplicate texts keep their first index, and items whose InnerText is null are
                // skipped but still counted in _loadedCount. Example: items "a","b","a" map "a" to
                // 0 and "b" to 1, with _loadedCount 3.
                _stringCache = sst.Elements<SharedStringItem>()
                    .Select((item, index) => new { Text = item.InnerText, Index = index })
                    .Where(x => x.Text != null)
                    .GroupBy(x => x.Text)
                    .ToDictionary(g => g.Key, g => g.First().Index);
            }

            public int GetStringIndex(string text)
            {
                // An added text goes into the map too, so asking for it again returns the same new
                // index instead of adding a second item.
                if (_stringCache.TryGetValue(text, out int index)) return index;

                // The new item is appended after the loaded items and the earlier new ones.
                int newIndex = _loadedCount + _newItems.Count;
                _stringCache.Add(text, newIndex);

                _newItems.Add(new SharedStringItem(new Text(text)));
                return newIndex;
            }

            public void Save()
            {
                // Appending the whole list puts each item at the index GetStringIndex handed out,
                // since they were added in that order.
                if (_newItems.Count > 0)
                {
                    _sharedStringTable.Append(_newItems);
                }

                // Count and UniqueCount are both set to the number of items in the table.
                var count = (uint)(_loadedCount + _newItems.Count);
                _sharedStringTable.Count = count;
                _sharedStringTable.UniqueCount = count;
            }
        }

        /// <summary>
        /// Caches cell formats and borders, using their serialized XML as the key, so content that
        /// matches exactly reuses one index.
        /// </summary>
        public class StylesheetCache
        {
            private readonly Stylesheet _stylesheet;
            private readonly List<CellFormat> _cellFormats = new List<CellFormat>();
            private readonly List<Border> _borders = new List<Border>();

            /// <summary>
            /// Maps OuterXml to the position in the matching list; its values are the indexes the
            /// stylesheet will use once committed.
            /// </summary>
            private readonly Dictionary<string, uint> _cellFormatLookup = new Dictionary<string, uint>();
            private readonly Dictionary<string, uint> _borderLookup = new Dictionary<string, uint>();

            public StylesheetCache(Stylesheet stylesheet)
            {
                _stylesheet = stylesheet;

                // A stylesheet without a CellFormats or Borders element starts with an empty list,
                // so the first added entry gets index 0.
                var formats = _stylesheet.CellFormats?.Elements<CellFormat>() ?? Enumerable.Empty<CellFormat>();
                foreach (var cf in formats)
                {
                    var clone = (CellFormat)cf.CloneNode(true);
                    _cellFormats.Add(clone);
                    // Assigning by key means equal existing entries map to the last copy; with two
                    // equal formats at 0 and 1, lookups return 1.
                    _cellFormatLookup[clone.OuterXml] = (uint)(_cellFormats.Count - 1);
                }

                var borders = _stylesheet.Borders?.Elements<Border>() ?? Enumerable.Empty<Border>();
                foreach (var b in borders)
                {
                    var clone = (Border)b.CloneNode(true);
                    _borders.Add(clone);
                    _borderLookup[clone.OuterXml] = (uint)(_borders.Count - 1);
                }
            }

            public uint AddCellFormat(CellFormat cellFormat)
            {
                string key = cellFormat.OuterXml;
                if (_cellFormatLookup.TryGetValue(key, out uint index)) return index;

                // Storing a deep clone means later changes to the caller's element leave the
                // cached entry and its key unchanged.
                var clone = (CellFormat)cellFormat.CloneNode(true);
                _cellFormats.Add(clone);
                uint newIndex = (uint)(_cellFormats.Count - 1);
                _cellFormatLookup[key] = newIndex;
                return newIndex;
            }

            public uint AddBorder(Border border)
            {
                string key = border.OuterXml;
                if (_borderLookup.TryGetValue(key, out uint index)) return index;

                var clone = (Border)border.CloneNode(true);
                _borders.Add(clone);
                uint newIndex = (uint)(_borders.Count - 1);
                _borderLookup[key] = newIndex;
                return newIndex;
            }

            /// <summary>
            /// Callers get a copy they can edit and pass back to AddCellFormat or AddBorder to get
            /// the index of the changed style; an index outside the list throws.
            /// </summary>
            public CellFormat GetCellFormatClone(uint index) =>
                (CellFormat)_cellFormats[(int)index].CloneNode(true);

            public Border GetBorderClone(uint index) =>
                (Border)_borders[(int)index].CloneNode(true);

            /// <summary>
            /// Replaces the stylesheet's CellFormats and Borders elements with the cached lists, so
            /// indexes already written to cells match their positions.
            /// </summary>
            public void CommitToStylesheet()
            {
                var cfs = new CellFormats(_cellFormats) { Count = (uint)_cellFormats.Count };
                _stylesheet.CellFormats = cfs;

                var borders = new Borders(_borders) { Count = (uint)_borders.Count };
                _stylesheet.Borders = borders;
            }
        }

    }
}
