using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Globalization;

namespace welreNex
{
    using welreNex.ViewModel;
    /// <summary>
    /// Reads calibration records from a logger file (header tokens, then data rows) or from a plain
    /// CSV file. Each Import call replaces all earlier results.
    /// </summary>
    public class GluImport
    {
        // These string constants define the column fieldnames
        private const string IDS_START_DATE = "Start Date";                 // Date in UTC Ticks
        private const string IDS_CALIB_TYPE = "Calibration Entry Type";     // 1 - mg/dL, 0 - mmol/L
        private const string IDS_CALIB_ENABLED = "Calibration Status";      // 0 - Disabled, 1 - Enabled
        private const string IDS_CALIB_REFERENCE = "Calibration Reference"; // Floating point reference value
        private const string IDS_SLOPE = "Calibration Slope";               // Floating point slope
        private const string IDS_OFFSET = "Calibration Offset";             // Floating point offset

        public struct ErrorLine
        {
          public string Message
          {
            get; set;
          }
          public string Line
          {
            get; set;
          }
        }
        /// <summary>
        /// Starts true. An interval header with leading digits sets it false, and a period header
        /// sets it true again, so the last such header read wins.
        /// </summary>
        bool has_time_col = true;
        /// <summary>
        /// Seconds per row step. 0 means timestamp mode, where the first column holds a date and
        /// time string instead of a step count.
        /// </summary>
        long m_multiplier;
        /// <summary>
        /// When set, the start time comes from the UTC header instead of the local Time header.
        /// </summary>
        bool has_utc;
        DateTime local = System.DateTime.Now;
        DateTime utc = System.DateTime.UtcNow;
        const string ColSeparator = ",";
        /// <summary>
        /// Splits on commas outside double quotes. The lookahead accepts a comma only if an even
        /// number of quotes follows it, so for a,"b,c",d the inner comma is kept.
        /// </summary>
        const string csvPattern = ",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))";
        struct data_col
        {
            public string name;
            public string id;
            public string channel;
            public string dataType;
            public string units;
        }

        List<data_col> m_columns = new List<data_col>();
        enum token_type
        {
            data_line,
            end_of_file,
            comment_token,
            localtime_token,
            period_token,
            interval_token,
            column_token,
            marker_token,
            utctime_token
        }

        const string CommentToken = "#";
        const string EndToken = ":";
        const string TimestampMode = "Stamp";
        const string MinutesInterval = "Minutes";
        const string SecondsInterval = "Seconds";
        const string HoursInterval = "Hours";
        const string DaysInterval = "Days";
        const string TimeToken = "Time";
        const string PeriodToken = "Period";
        const string ColToken = "Col";
        const string MarkerToken = "Marker";
        const string UtcTime = "UTC";
        const string NanValue = "nan";

        public GluImport()
        {
            Calibrations = new CalibrationObservableCollection();
            AnimalID = string.Empty;
        }

        public CalibrationObservableCollection Calibrations { get; private set; }

        /// <summary>
        /// Lines skipped by either import path, each with the reason. Cleared at the start of every
        /// import.
        /// </summary>
        List<ErrorLine> m_linesNotImported = new List<ErrorLine>();
        public IEnumerable<ErrorLine> LinesNotImported()
        {
          return m_linesNotImported;
        }
        public string AnimalID { get; private set; }
        /// <summary>
        /// A .csv extension (any case) takes the CSV path. Any other file is read twice: once for
        /// the headers, then again from the top for the data rows.
        /// </summary>
        public void Import(string filename)
        {
            Calibrations.Clear();
            m_columns.Clear();
            m_linesNotImported.Clear();
            AnimalID = string.Empty;
            has_time_col = true;
            m_multiplier = 0;
            has_utc = false;
            local = System.DateTime.Now;
            utc = System.DateTime.UtcNow;

            if( filename.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) )
            {
                ImportCsv(filename);
                return;
            }

            ReadGluFileHeaders(filename);

            using(System.IO.StreamReader sr = new System.IO.StreamReader(filename))
            {
                // The first column is time relative to the start of the file.
                // convert that to UTC and then back to local.
                DateTime starttime = DateTime.SpecifyKind(has_utc ? utc.ToLocalTime() : local, System.DateTimeKind.Unspecified);
                DateTime lasttime = starttime;
                // Rows must hold one field per described column, plus one for the leading time
                // column when there is one.
                int totalCount = has_time_col ? m_columns.Count+1 : m_columns.Count;
                // Find the value, calibration type, and enabled columns by field name.
                int val_col = m_columns.FindIndex( i => { return i.dataType.IndexOf("Glucose", StringComparison.OrdinalIgnoreCase) >= 0; });
                int type_col = m_columns.FindIndex( i => { return i.dataType.IndexOf("Type", StringComparison.OrdinalIgnoreCase) >= 0; });
                int enable_col = m_columns.FindIndex( i => { return i.dataType.IndexOf("Enable", StringComparison.OrdinalIgnoreCase) >= 0; });

                // We need the index into the array of parsed lines, not the list of columns.
                // If we don't have the column descriptions and only have data, then the
                // column index will need to be different than if we did have descriptions.
                if(val_col < 0)
                {
                  // These default positions apply when the headers name no matching column. They
                  // are shifted by one below when a time column leads each row.
                  val_col = 1;
                }

                if(type_col < 0 && m_columns.Count > 1 )
                {
                  type_col = 2;
                }

                if(enable_col < 0 && m_columns.Count > 1 )
                {
                  enable_col = 3;
                }

                if( has_time_col )
                {
                  val_col++;
                  if(type_col >= 0) type_col++;
                  if(enable_col >= 0) enable_col++;
                }

                while(!sr.EndOfStream)
                {
                    string l = sr.ReadLine();
                    if( string.IsNullOrEmpty(l)) continue;
                    l = l.Trim();
                    if( l.StartsWith(CommentToken)) continue;
                    string value = string.Empty;

                    token_type t = next_line(l, out value );
                    if( t == token_type.comment_token )
                    {
                        continue;
                    }
                    var cols = ReadRecord(l);
                    // A row whose field count differs from totalCount is recorded in the error
                    // list and not imported.
                    if( cols.Length == totalCount )
                    {
                        double val = 0;
                        int type = 1;
                        int enabled = 1;
                        Calibration c;

                        if( has_time_col )
                        {
                          // Timestamp mode parses the first field as a date in the current
                          // culture. A field that fails to parse throws.
                          if(m_multiplier == 0)
                          {
                            // A multiplier of 0 represents the timestamp mode.  In timestamp mode, the
                            // data log index is represented as a data and time string.  The seconds increments
                            // can also be non-uniform.
                            lasttime = DateTime.Parse(cols[0], CultureInfo.CurrentCulture, DateTimeStyles.None);
                          }
                          else
                          {
                            int secs = 1;
                            // Relative step count. For example, a field of 10 with a Minutes
                            // period gives 10 * 60 = 600 seconds after starttime. A field that
                            // does not parse leaves lasttime unchanged.
                            if( TryParseDoubleToInt(cols[0], ref secs))
                            {
                              lasttime = starttime.AddSeconds(secs * m_multiplier);
                            } 
                          }
                        }
                        else
                        {
                          // Without a time column, each row advances by a fixed interval. For
                          // example, an interval of 5 Minutes gives 300 seconds per row.
                          lasttime = starttime.AddSeconds(m_multiplier);
                        }

                        if(val_col >= 0 && val_col < cols.Length)
                        {
                          // A value that does not parse stays 0 and is still imported.
                          double.TryParse(cols[val_col], out val );
                        }

                        if(type_col >= 0 && type_col < cols.Length)
                        {
                          TryParseDoubleToInt(cols[type_col], ref type );
                        }

                        if(enable_col >= 0 && enable_col < cols.Length)
                        {
                          TryParseDoubleToInt(cols[enable_col], ref enabled );
                        }

                        c = new Calibration()
                        {
                            ReferenceValue = val,
                            CalibrationType = (type == 1) ? CalibrationType.mgdl : CalibrationType.mmol, 
                            Date = lasttime, 
                            Enabled = (enabled == 1) ? true : false
                        };
                        // Drops milliseconds so that stored times are whole seconds.
                        c.Date = c.Date.AddMilliseconds(-c.Date.Millisecond);
                        Calibrations.Add(c);
                    }
                    else
                    {
                      m_linesNotImported.Add(
                        new ErrorLine 
                        {
                          Message = string.Format("Invalid number of records on line.  Expected {0}, line had {1}", totalCount, cols.Length),
                          Line = l
                        }
                      );
                    }
                    // Without a time column, each row's time becomes the base for the next row, so
                    // intervals are counted from the previous row.
                    if( !has_time_col )
                    {
                      starttime = lasttime;
                    }
                }
            }
        }

        /// <summary>
        /// Always writes the version and timeAttributes elements, even when the list is empty.
        /// Dates are written as UTC ticks. The reference value uses the invariant culture, so the
        /// decimal separator never depends on the machine locale.
        /// </summary>
        public string ExportXml()
        {
          XmlDocument doc = new XmlDocument();
          XmlElement root = doc.CreateElement(@"auxiliaryData");
          doc.AppendChild(root);
          XmlElement verElem = doc.CreateElement(@"version");
          verElem.InnerText = @"1";
          root.AppendChild(verElem);
          XmlElement timeAttrs = doc.CreateElement(@"timeAttributes");

          // Write the calibrations
          if(Calibrations.Count > 0)
          {
            // Each attribute is a single element, enclosed in a parent timeBasedAttributes element.
            // id 0 - Start Date (in UTC ticks)
            // id 1 - Calibration Entry Type
            // id 2 - Calibration Status (0 == Disabled / 1 == Enabled)
            // id 3 - Calibration Reference (floating point value)
            foreach(Calibration c in Calibrations)
            {
              XmlElement calib = doc.CreateElement(@"timeBasedAttributes");
              // The third argument is the attribute type code: 1 for the ticks, 0 for the integer
              // flags, 2 for the floating point reference.
              calib.AppendChild(GetAttributeXmlElem(0, IDS_START_DATE, 1, c.Date.ToUniversalTime().Ticks.ToString(), doc));
              calib.AppendChild(GetAttributeXmlElem(1, IDS_CALIB_TYPE, 0, ((int)c.CalibrationType).ToString(), doc));
              calib.AppendChild(GetAttributeXmlElem(2, IDS_CALIB_ENABLED, 0, Convert.ToInt32(c.Enabled).ToString(), doc));
              calib.AppendChild(GetAttributeXmlElem(3, IDS_CALIB_REFERENCE, 2, c.ReferenceValue.ToString(CultureInfo.InvariantCulture), doc));
              timeAttrs.AppendChild(calib);
            }
          }

          root.AppendChild(timeAttrs);
          return doc.InnerXml;
        }

        /// <summary>
        /// Builds one attribute element with id, name, type and value children, in that order.
        /// </summary>
        private XmlElement GetAttributeXmlElem(int id, string name, int type, string value, XmlDocument doc)
        {
          XmlElement attr = doc.CreateElement(@"attribute");
          XmlElement idElem = doc.CreateElement(@"id");
          idElem.InnerText = id.ToString();
          XmlElement nameElem = doc.CreateElement(@"name");
          nameElem.InnerText = name;
          XmlElement typeElem = doc.CreateElement(@"type");
          typeElem.InnerText = type.ToString();
          XmlElement valueElem = doc.CreateElement(@"value");
          valueElem.InnerText = value;
          attr.AppendChild(idElem);
          attr.AppendChild(nameElem);
          attr.AppendChild(typeElem);
          attr.AppendChild(valueElem);

          return attr;
        }

        /// <summary>
        /// Reads header tokens until a Marker token or the first data line. Only the last Time, UTC
        /// and period headers take effect, while Col headers accumulate.
        /// </summary>
        private void ReadGluFileHeaders(string filename)
        {
            using(System.IO.StreamReader sr = new System.IO.StreamReader(filename))
            {

                bool at_end = false;
                string line = string.Empty;
                while(!sr.EndOfStream && !at_end)
                {
                    line = sr.ReadLine();
                    if( line == null )
                    {
                      continue;
                    }

                    line = line.Trim();
                    if( line.Length == 0 )
                    {
                      continue;
                    }
                    string value;
                    token_type t = next_line(line, out value );

                    switch(t)
                    {
                        case token_type.localtime_token:
                            local = DateTime.Parse(value, CultureInfo.CurrentCulture, DateTimeStyles.None);
                            break;
                        // The value has leading digits followed by a unit word. For example, "5
                        // Minutes" gives 5 * 60 = 300. Only integer digits are read, so "1.5
                        // Hours" is taken as 1 hour. An unknown unit leaves the earlier settings
                        // unchanged.
                        case token_type.interval_token:
                            // Period in leading digits followed by munifier in trailing string.
                            // If there is no munifer (e.g. minutes), this is invalid.
                            int multiplier = 0;
                            double val;
                            string digits = get_digits(value);

                            if(!double.TryParse(digits, out val))
                            {
                              break;
                            }

                            multiplier = get_multiplier(value);

                            if( multiplier < 0 )
                            {
                              break;
                            }

                            // There is no time column.
                            has_time_col = false;
                            // The product is truncated to whole seconds.
                            m_multiplier = (long)(val * multiplier);
                            break;
                        case token_type.period_token:
                            has_time_col = true;
                            m_multiplier = get_multiplier(value);
                            break;
                        case token_type.column_token:
                            data_col c;
                            c = new data_col();
                            var records = ReadRecord(value);

                            // There are at least 5 columns per given record. The spec says that the number of columns can be more than 5...
                            if(records.Length < 5) break;

                            // A valid gluout file needs a data type, and units.  Other fields may be blank string.
                            c.name = records[0];
                            c.id =  records[1];
                            c.channel =  records[2];
                            c.dataType =  records[3];
                            c.units =  records[4];

                            // The first non-empty id among the columns becomes the AnimalID.
                            if(string.IsNullOrEmpty(AnimalID) && !string.IsNullOrEmpty(c.id))
                            {
                              AnimalID = c.id;
                            }

                            m_columns.Add(c);
                            break;
                        case token_type.marker_token:
                            at_end = true;
                            break;
                        case token_type.data_line: // No marker token E.G .gluout 2019 firmware
                            at_end = true;
                            // When no Col headers came before the data, a single glucose column in
                            // mg/dL is assumed.
                            if(m_columns.Count == 0)
                            {
                              // Insert glucose values at least.
                              c = new data_col();
                              c.name = @"Glucose";
                              c.id = @"1";
                              c.channel = @"1";
                              c.dataType = @"Glucose";
                              c.units = @"mg/dL";
                              m_columns.Add(c);
                            }
                            break;
                        case token_type.utctime_token:
                            has_utc = true;
                            // A UTC value is parsed as universal time, so it is never read as
                            // local time.
                            utc = DateTime.Parse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal);
                            break;
                    }
                }

            }

        }

        /// <summary>
        /// Each line holds date and value, plus optional type and enabled fields. The type defaults
        /// to 1 (mg/dL, as in .glu files) and enabled defaults to 1. The date is parsed in the current culture. AnimalID
        /// stays empty on this path.
        /// </summary>
        private void ImportCsv(string filename)
        {
          Calibrations.Clear();
          m_columns.Clear();
          m_linesNotImported.Clear();

          using (System.IO.StreamReader sr = new System.IO.StreamReader(filename))
          {
            while (!sr.EndOfStream)
            {
              string l = sr.ReadLine();
              if (l == null)
                continue;
              l = l.Trim();
              if (l.StartsWith(CommentToken))
                continue;

              var cols = ReadRecord(l);

              // There should be at least 2 columns
              if (cols.Length < 2 || cols.Length > 4)
              {
                m_linesNotImported.Add(
                  new ErrorLine
                  {
                    Message = string.Format("Invalid number of columns, expected 2 or 4 (date, value, type, enabled) but line had {0} columns.", cols.Length),
                    Line = l
                  }
                );

                continue;
              }

              int date_col = 0;      // local date time of event
              int val_col = 1;       // probe reading
              DateTime date;

              // The info is expected in a specific order, starting with the date.
              if (!DateTime.TryParse(cols[date_col], CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
              {
                m_linesNotImported.Add(
                  new ErrorLine
                  {
                    Message = string.Format("Invalid calibration date '{0}'", cols[date_col]),
                    Line = l
                  }
                );
                continue;
              }

              // Parse the calibration value as a double
              double val;
              // Any line whose date or value fails to parse is recorded with the offending field
              // and skipped.
              if (!double.TryParse(cols[val_col], out val))
              {
                m_linesNotImported.Add(
                  new ErrorLine
                  {
                    Message = string.Format("Invalid calibration reference value '{0}'", cols[val_col]),
                    Line = l
                  }
                );
                continue;
              }

              int type = 1;              // calibration type
              if( cols.Length >= 3)
              {
                TryParseDoubleToInt(cols[2], ref type);
              }

              int enabled = 1;
              if( cols.Length >= 4 )
              {
                TryParseDoubleToInt(cols[3], ref enabled);
              }
 
              Calibration c = new Calibration()
              {
                ReferenceValue = val,
                CalibrationType = (type == 1) ? CalibrationType.mgdl : CalibrationType.mmol, 
                Date = date, 
                Enabled = (enabled == 1) ? true : false
              };

              c.Date = c.Date.AddMilliseconds(-c.Date.Millisecond);
              Calibrations.Add(c);
            } // while (!sr.EndOfStream)
          } // using (System.IO.StreamReader sr = new System.IO.StreamReader(filename))
        }

        /// <summary>
        /// Splits one line on unquoted commas. Doubled quotes collapse to one, and enclosing quotes
        /// are removed only when the line has more than one field. For example, "a,b",c gives a,b
        /// and c.
        /// </summary>
        public string[] ReadRecord(string line)
        {
            Regex csvSplit = new Regex(csvPattern);
            string[] records =  csvSplit.Split(line);
            for(int i = 0; i < records.Length; i ++)
            {
              if( records[i].Contains(@"""") )
              {
                records[i] = records[i].Replace(@"""""", @"""");
              }
              if( records[i].StartsWith(@"""") && records[i].EndsWith(@"""") && records.Length > 1)
              {
                records[i] = records[i].Substring(1, records[i].Length-2);
              }
            }
            return records;
        }

        /// <summary>
        /// Classifies a trimmed line. Lines without a leading # are data. A # line with a colon
        /// after the first character is a token line (name before the colon, value after it).
        /// Anything else is a comment.
        /// </summary>
        token_type next_line(string line, out string token_value)
        {
            token_value = string.Empty;
            // Any line that does not start with # is a data line.
            if(!line.StartsWith("#"))
            {
              return token_type.data_line;
            }

            // If this is a token line, it must start with #. Any characters after # and before
            // a colon are the token name.  Any characters after the colon are the token's value.
            // There is no white-space allowed between the hash(#) and the token.
            int index = line.IndexOf(CommentToken, StringComparison.Ordinal);
            int end = line.IndexOf(EndToken, StringComparison.Ordinal);

            // Anything without an end token before comments is just a comment.
            if( end < 1 || index > end  )
            {
                return token_type.comment_token;
            }

            // Make sure the token can be parsed out before the colon.
            string token = line.Substring(index+1, end-1).Trim();

            if(string.IsNullOrWhiteSpace(token))
            {
              return token_type.comment_token;
            }

            token_value = line.Substring(end+1).Trim();
            // An unknown token name is treated as a comment.
            return get_token_type(token, token_value);
        }

        token_type get_token_type(string token, string value)
        {
            if(token == TimeToken)
            {
                return token_type.localtime_token;
            }
            else if(token == PeriodToken)
            {
                return get_period_type(value);
            }
            else if(token == ColToken)
            {
                return token_type.column_token;
            }
            else if(token == MarkerToken)
            {
                return token_type.marker_token;
            }
            else if(token == UtcTime)
            {
                return token_type.utctime_token;
            }

            return token_type.comment_token;
        }
        /// <summary>
        /// A Period value with leading digits (for example "5 Minutes") is an interval, meaning no
        /// time column. Otherwise it is a period unit such as "Seconds" or "Stamp" for the first
        /// column.
        /// </summary>
        token_type get_period_type(string value)
        {
            // A period value can either start with a digit, or the
            // string 'Seconds'.  If it's 'Seconds', it's the first style.
            string digits = get_digits(value);

            double d = 0;
            // There are no leading digits, so this is just a period value.
            if(string.IsNullOrEmpty(digits) ||!double.TryParse(digits, out d))
            {
                return token_type.period_token;
            }

            return token_type.interval_token;
        }

        /// <summary>
        /// Returns the leading decimal digits, or an empty string when the first character is not a
        /// digit (a space or a sign, for example).
        /// </summary>
        string get_digits(string value)
        {
          string result = string.Empty;

          foreach(char c in value)
          {
            if(!char.IsDigit(c))
            {
              break;
            }

            result += c.ToString();
          }

          return result;
        }

        /// <summary>
        /// Leaves result unchanged when parsing fails. Convert.ToInt32 rounds half to even, so 2.5
        /// becomes 2, and it throws OverflowException outside the Int32 range.
        /// </summary>
        bool TryParseDoubleToInt(string value, ref int result)
        {
            double d;
            if (double.TryParse(value, out d))
            {
              result = Convert.ToInt32(d);
              return true;
            }

            return false;
        }

        /// <summary>
        /// Seconds per unit, with a case-sensitive match checked in this order. Stamp returns 0 for
        /// timestamp mode, and -1 marks an unknown unit.
        /// </summary>
        int get_multiplier(string value)
        {
            if(value.Contains(SecondsInterval))
            {
                return 1;
            }
            else if(value.Contains(MinutesInterval))
            {
                return 60;
            }
            else if(value.Contains(HoursInterval))
            {
                return 3600;
            }
            else if(value.Contains(DaysInterval))
            {
                return 3600 * 24;
            }
            else if(value.Contains(TimestampMode))
            {
                return 0;
            }
                
            // -1 is an invalid value.
            return -1;
        }
    }
}
