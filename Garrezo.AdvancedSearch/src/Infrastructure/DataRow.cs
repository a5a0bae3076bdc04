using System.Collections.Generic;
using System.ComponentModel;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Infrastructure
{
    /// <summary>
    /// One row of the results grid: the match result it shows and its cell texts, one per column of the
    /// column set it was built for. DataColumn reads and writes the cells by column name.
    /// </summary>
    public class DataRow
    {
        private readonly PropertyDescriptorCollection _columns;
        private readonly object[] _items;

        public DataRow(PropertyDescriptorCollection columns, MatchResult result, IList<string> items)
        {
            _columns = columns;
            Result = result;
            _items = new object[columns.Count];
            for (var i = 0; i < _items.Length && i < items.Count; i++)
            {
                _items[i] = items[i];
            }
        }

        public MatchResult Result { get; private set; }

        public object this[string name]
        {
            get { return _items[IndexOf(name)]; }
            set { _items[IndexOf(name)] = value; }
        }

        private int IndexOf(string name)
        {
            var column = _columns.Find(name, false);
            if (column == null)
            {
                throw new KeyNotFoundException(name);
            }
            return _columns.IndexOf(column);
        }
    }
}
