/*
 * Writes comma-separated records to a stream or file, escaping each value and ending every record
 * with a newline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garrezo.Objects
{
    public class CsvWriter : StreamWriter
    {
        public CsvWriter(Stream stream) : base(stream) {}

        public CsvWriter(Stream stream, Encoding encoding) : base(stream, encoding) {}

        public CsvWriter(string path) : base(path) {}

        public CsvWriter(string path, bool append) : base(path, append) {}

        public CsvWriter(string path, bool append, Encoding encoding) : base(path, append, encoding) {}

        /// <summary>
        /// A comma goes before every item except the first, so an empty argument list writes only a
        /// line break.
        /// </summary>
        public void WriteRecord(params string[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (i != 0)
                {
                    Write(",");
                }
                Write(EscapeCsvValue(items[i]));
            }
            WriteLine();
        }

        public void WriteRecord(IEnumerable<string> items)
        {
            bool first = true;
            foreach (string item in items)
            {
                if (!first)
                {
                    Write(",");
                }
                first = false;
                Write(EscapeCsvValue(item));
            }
            WriteLine();
        }

        /// <summary>
        /// A null value becomes an empty field; embedded quotes are doubled, and the value is
        /// wrapped in quotes if it has a comma or quote, so say "hi", ok becomes "say ""hi"", ok".
        /// </summary>
        private string EscapeCsvValue(string val)
        {
            if (val == null)
            {
                return string.Empty;
            }
            if (val.IndexOf("\"") >= 0)
            {
                val = val.Replace("\"", "\"\"");
            }
            // This check runs after the doubling, so any value that had a quote still contains one
            // and is wrapped.
            if (val.IndexOf(",") >= 0 || val.IndexOf("\"") >= 0)
            {
                return "\"" + val + "\"";
            }
            return val;
        }
    }
}
