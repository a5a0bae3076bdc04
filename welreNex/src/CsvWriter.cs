/*
 * Writes one record per line, separating fields with commas and quoting only fields that need it,
 * in the form CsvReader parses.
 */
using System.IO;
using System.Text;

namespace welreNex
{
    public class CsvWriter : StreamWriter
    {
        public CsvWriter(Stream stream) : base(stream)
        {
        }

        public CsvWriter(Stream stream, Encoding encoding) : base(stream, encoding)
        {
        }

        public CsvWriter(string path) : base(path)
        {
        }

        public CsvWriter(string path, bool append) : base(path, append)
        {
        }

        public CsvWriter(string path, bool append, Encoding encoding) : base(path, append, encoding)
        {
        }

        public void WriteRecord(params string[] items)
        {
            for (var i = 0; i < items.Length; i++)
            {
                var item = "";
                // Null fields are written as empty fields; embedded quotes are doubled before the
                // quoting check.
                if (items[i] != null)
                    item = items[i].Replace("\"", "\"\"");
                // Fields with a comma or quote are wrapped: say "hi" becomes "say ""hi""".
                if (item.IndexOf(",", System.StringComparison.Ordinal) >= 0 || item.IndexOf("\"", System.StringComparison.Ordinal) >= 0)
                    item = "\"" + item + "\"";
                Write(item);
                if (i < items.Length - 1)
                    Write(",");
            }
            WriteLine();
        }
    }
}
