/*
 * Reads comma-separated records one physical line at a time, splitting only on commas outside
 * quotes and undoing quote escaping.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Text;

namespace welreNex
{
    public class CsvReader : StreamReader
    {
        public CsvReader(Stream stream) : base(stream)
        {
        }

        public CsvReader(Stream stream, Encoding encoding) : base(stream, encoding)
        {
        }

        public CsvReader(string path) : base(path)
        {
        }

        public CsvReader(string path, Encoding encoding) : base(path, encoding)
        {
        }

        public string[] ReadRecord()
        {
            var line = base.ReadLine();
            // A blank line or end of stream gives an empty array rather than null.
            if (string.IsNullOrEmpty(line)) return new string[0];

            // Splits at a comma followed by an even number of quotes up to line end: a,"b,c",d
            // gives a, "b,c", d, and the loop below then strips the quotes to b,c.
            var regex = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");

            var contents = regex.Split(line);
            for (var i = 0; i < contents.Length; i++)
            {
                if (contents[i].StartsWith("\"") && contents[i].EndsWith("\"") && contents.Length > 1)
                    contents[i] = contents[i].Substring(1, contents[i].Length - 2);
                if (contents[i].Contains("\""))
                    contents[i] = contents[i].Replace("\"\"", "\"");
            }
            return contents;
        }
    }
}
