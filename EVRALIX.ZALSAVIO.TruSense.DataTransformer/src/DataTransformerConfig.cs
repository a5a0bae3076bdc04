/*
 * Holds the output options that the dialog edits and the transformer reads: two enable flags, a
 * logging duration and an optional folder name.
 */
using System;

namespace EVRALIX.ZALSAVIO.TruSense.DataTransformer
{
    public class DataTransformerConfig : ICloneable
    {
        private const uint defaultLoggingDurationSeconds = 60u;

        public DataTransformerConfig( bool channelDataEnabled = false, bool summaryDataEnabled = false, uint loggingDurationSeconds = defaultLoggingDurationSeconds, string baseFilename = null )
        {
            ChannelDataEnabled = channelDataEnabled;
            SummaryDataEnabled = summaryDataEnabled;
            LoggingDurationSeconds = loggingDurationSeconds;
            // The setter calls Trim on its value, so null is mapped to empty first.
            BaseFilename = baseFilename ?? String.Empty;
        }

        #region ICloneable Members

        /// <summary>
        /// Shallow copy; the fields are bools, a uint and an immutable string, so edits to the
        /// clone leave the original unchanged.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        #endregion

        #region Public Members

        public bool ChannelDataEnabled { get; set; }

        public bool SummaryDataEnabled { get; set; }

        private string _baseFilename = "";
        public string BaseFilename
        {
            get
            {
                return _baseFilename;
            }
            set
            {
                _baseFilename = value;
                // note :  'trim' for users that tend to put trailing spaces in the file names then complain that exceptions are thrown 
                _baseFilename = _baseFilename.Trim();
                // The name becomes a folder name, so a value of " run:1 " is trimmed to "run:1"
                // and stored as "run-1".
                _baseFilename = _baseFilename.Replace( ':', '-' );
            }
        }

        private uint _loggingDurationSeconds = defaultLoggingDurationSeconds;
        /// <summary>
        /// The transformer treats 0 as no time limit; the default is 60 seconds.
        /// </summary>
        public uint LoggingDurationSeconds
        {
            get
            {
                return _loggingDurationSeconds;
            }
            set
            {
                _loggingDurationSeconds = value;
            }
        }

        #endregion
    }
}
