/*
 * Reads comma-separated records one line at a time from a stream or file, splitting on commas
 * outside double quotes and unescaping quoted fields.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Garrezo.Objects
{
    public class CsvReader : StreamReader
    {
        public CsvReader(Stream stream) : base(stream) {}

        public CsvReader(Stream stream, Encoding encoding) : base(stream, encoding) {}

        public CsvReader(string path) : base(path) {}

        public CsvReader(string path, Encoding encoding) : base(path, encoding) {}

        /// <summary>
        /// Returns null at end of input; each call consumes exactly one line.
        /// </summary>
        public string[] ReadRecord()
        {
            string record = base.ReadLine();
            if (record == null)
            {
                return null;
            }
            // A comma splits only when an even number of quotes follows it up to the end of the
            // line, so it lies outside quotes: a,"b,c" gives a and "b,c".
            var regex = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
            string[] ca = regex.Split(record);

            for (int i = 0; i < ca.Length; i++)
            {
                if (ca[i].StartsWith("\""))
                {
                    // Outer quotes are stripped only when the record has more than one field, so
                    // "b,c" becomes b,c.
                    if (ca[i].EndsWith("\"") && ca.Length > 1)
                    {
                        ca[i] = ca[i].Substring(1, ca[i].Length - 2);
                    }
                }
                if (ca[i].Contains("\"\""))
                {
                    ca[i] = ca[i].Replace(@"""""", @"""");
                }
            }

            return ca;
        }
    }
}
