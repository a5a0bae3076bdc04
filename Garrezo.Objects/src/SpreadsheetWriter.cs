using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Garrezo.Objects
{
    /// <summary>
    /// What a column does with an item whose value is null.
    /// </summary>
    public enum NullEntryBehavior
    {
        SkipCell,
        CreateNullCell
    }

    /// <summary>
    /// Writes items of T as sheet rows: one column per selector, added with a collection
    /// initializer as { selector, header } or { selector, header-of-item }.
    /// </summary>
    public class SpreadsheetWriter<T> : IEnumerable
    {
        private readonly string _title;
        private readonly string _defaultColumn;
        private readonly List<Tuple<Func<T, object>, Func<T, string>>> _columns = new List<Tuple<Func<T, object>, Func<T, string>>>();
        private NullEntryBehavior _nullEntryBehavior = NullEntryBehavior.SkipCell;

        public SpreadsheetWriter(string title, string defaultColumn)
        {
            _title = title;
            _defaultColumn = defaultColumn;
        }

        public void Add(Func<T, object> selector, string header)
        {
            _columns.Add(Tuple.Create(selector, (Func<T, string>)(item => header)));
        }

        public void Add(Func<T, object> selector, Func<T, string> header)
        {
            _columns.Add(Tuple.Create(selector, header));
        }

        public void SetNullEntryBehavior(NullEntryBehavior behavior)
        {
            _nullEntryBehavior = behavior;
        }

        /// <summary>
        /// Writes the title row, then the header and item rows.
        /// </summary>
        public void FinishWrite(XmlWriter writer, IEnumerable<T> items)
        {
            WriteRow(writer, new object[] { _title });
            WriteRows(writer, items);
        }

        public void WriteRows(XmlWriter writer, IEnumerable<T> items)
        {
            WriteRows(writer, items, null);
        }

        /// <summary>
        /// Writes the header row (headers of the first item; the default column name where a header
        /// is empty), then one row per item; progress gets the row number and the share written.
        /// </summary>
        public void WriteRows(XmlWriter writer, IEnumerable<T> items, Action<int, decimal> progress)
        {
            var list = items.ToList();
            var first = list.FirstOrDefault();
            WriteRow(writer, _columns.Select(c => (object)(list.Count > 0 && !string.IsNullOrEmpty(c.Item2(first)) ? c.Item2(first) : _defaultColumn)));
            for (var i = 0; i < list.Count; i++)
            {
                WriteRow(writer, _columns.Select(c => c.Item1(list[i])));
                progress?.Invoke(i + 1, decimal.Divide(i + 1, list.Count));
            }
        }

        private void WriteRow(XmlWriter writer, IEnumerable<object> values)
        {
            writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
            foreach (var value in values)
            {
                if (value == null)
                {
                    if (_nullEntryBehavior == NullEntryBehavior.CreateNullCell)
                        OpenXmlExtensions.WriteTextCell(writer, string.Empty);
                }
                else if (value is DateTime)
                    OpenXmlExtensions.WriteDateTimeCell(writer, (DateTime)value, 8u);
                else
                    OpenXmlExtensions.WriteTextCell(writer, Convert.ToString(value));
            }
            writer.WriteEndElement();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _columns.GetEnumerator();
        }
    }
}
