/*
 * Holds a WriterHolder dictionary keyed by int, created empty, and a maximum file size that starts
 * at 16777216 (16 × 1024 × 1024). The setter accepts any value without checking it.
 */
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace EVRALIX.ZalsavioEngine
{
    public class DataStorage
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Dictionary<int, WriterHolder> _writerHolderDictionary;
        private long _maxFileSize;

        public DataStorage()
        {
            _writerHolderDictionary = new Dictionary<int, WriterHolder>();
            _maxFileSize = 16777216L;
        }

        public long MaxFileSize
        {
            get
            {
                return _maxFileSize;
            }

            set
            {
                _maxFileSize = value;
            }
        }
    }
}
