using System.Collections.Generic;
using System.Linq;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using ErrorMessageStrings = EVRALIX.ZALSAVIO.Common.Framework.Configuration.ECC;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Maps error codes to text; subclasses fill AddDescriptionMap and must call Init once.
    /// </summary>
    public abstract class ErrorMapBase
    {
        #region static members

        public const int DacssErrorCodeOk = 0;

        public const string DacssCodes = "DacssCodes";

        #endregion

        #region private members

        private string preErr = Codes.Local.PrefixError;
        private readonly Dictionary<int, string> description = new Dictionary<int, string>();
        private readonly Dictionary<string, MappedRange> ranges = new Dictionary<string, MappedRange>();

        #endregion

        #region constructors

        protected ErrorMapBase()
        { }

        #endregion

        #region public properties

        /// <summary>
        /// Sets the error message prefix - to be displayed before the (mapped) error code
        /// </summary>
        protected string PreErr
        {
            get { return preErr; }
            set { preErr = value; }
        }

        /// <summary>
        /// The key is unmapped
        /// </summary>
        protected Dictionary<int, string> Description
        {
            get { return description;}
        }
        #endregion

        #region public methods

        protected abstract void AddDescriptionMap();

        /// <summary>
        /// Throws when either end of the new range falls inside an existing one. A new range that
        /// fully encloses an existing one still passes; a duplicate name throws from Add.
        /// </summary>
        protected MappedRange AddRange(string rangeName, int start,int end, int? offset = null)
        {
            if( ranges.Any(range=>(range.Value.Start<=start && start<=range.Value.End) ||
                (range.Value.Start<=end && end<=range.Value.End)))
            {
                throw new DacssExceptionInvalidCondition(string.Format("Error map for {0} conflicts with another",rangeName));
            }

            ranges.Add(rangeName,new MappedRange(start,end,offset));
            return ranges[rangeName];
        }

        /// <summary>
        /// Shared codes go in first, so a subclass adding the same key in AddDescriptionMap makes
        /// Add throw, which ends up as a fatal log and an exception.
        /// </summary>
        protected void Init()
        {
            try
            {
                // add standard implant responses to every dacss protocol
                Description.Add(0, ErrorMessageStrings.NoErrors);

                // Reserves 15000 to 15999; a subclass range overlapping it is rejected by
                // AddRange.
                ranges.Add(Codes.Local.DacssCodes, new MappedRange(15000, 15999, null));
                Description.Add(15000, ErrorMessageStrings.ImplantCommSuccess);
                // 15003 is the code AsyncResponse sets on timeout.
                Description.Add(15003, ErrorMessageStrings.DacssTimeout);
                Description.Add(15004, ErrorMessageStrings.DacssCommunicationException);
                Description.Add(15005, ErrorMessageStrings.DacssUnknownConnectionId);
                Description.Add(15006, ErrorMessageStrings.DacssImplantNotFound);
                Description.Add(15007, ErrorMessageStrings.DacssModeChangeFailure);
                Description.Add(15008, ErrorMessageStrings.DacssGeneralProcessFailure);
                Description.Add(15009, ErrorMessageStrings.DacssGeneralProcessException);
                Description.Add(15010, ErrorMessageStrings.DacssMatrixNotFound);
                Description.Add(15210, ErrorMessageStrings.DacssUpnpDeviceFound);
                Description.Add(15211, ErrorMessageStrings.DacssUpnpDeviceLost);

                Description.Add(15212, ErrorMessageStrings.DacssMatrixCommOk);
                Description.Add(15213, ErrorMessageStrings.DacssMatrixCommFail);
                Description.Add(15214, ErrorMessageStrings.DacssImplantFound);
                Description.Add(15215, ErrorMessageStrings.DacssImplantLost);
                Description.Add(15216, ErrorMessageStrings.DacssRxFound);
                Description.Add(15217, ErrorMessageStrings.DacssRxDisconnected);

                Description.Add(15218, ErrorMessageStrings.DacssMatrixTimeSyncAcceptable);
                Description.Add(15219, ErrorMessageStrings.DacssMatrixTimeSyncUnacceptable);

                Description.Add(15220, ErrorMessageStrings.DacssMatrixConnected);
                Description.Add(15221, ErrorMessageStrings.DacssMatrixDisconnected);

                // Last code of the range, 15999, means unknown error.
                Description.Add(ranges[Codes.Local.DacssCodes].End, ErrorMessageStrings.DacssUnknownError);
                AddDescriptionMap();
            }
            catch( System.Exception e )
            {
                var msg = string.Format( "Unable to map error codes. Caught Exception {0}", e );
                SystemLogger.Instance.LogFatal( msg );
                throw new DacssExceptionInvalidCondition( msg );
            }
        }


        /// <summary>
        /// Prefixes a description message with some other text in order to indicate success/failure
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        public string GetDescription(int errorCode)
        {
            // For example, with prefix "E" and code 15003 the text starts "E15003:".
            var retStr = PreErr + errorCode + ":" + ErrorMessageStrings.Space;
            // Codes without an entry get the unknown-code text rather than throwing.
            if (Description.ContainsKey( errorCode ))
            {
                retStr+= Description[ errorCode ];
            }
            else
            {
                retStr += ErrorMessageStrings.UnknownErrorCode;
            }

            return retStr;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a range name that was never added.
        /// </summary>
        public int MapToRange(string rangeName, int code)
        {
            return ranges[rangeName].Map(code);
        }

        public int MapFromRange(string rangeName, int code)
        {
            return ranges[rangeName].MapToOriginal(code);
        }

        /// <summary>
        /// Both ends are inclusive.
        /// </summary>
        public bool IsInRange(string rangeName, int code)
        {
            return code >= ranges[rangeName].Start && code <= ranges[rangeName].End;
        }

        public MappedRange GetRange(string name)
        {
            return ranges[name];
        }

        public int Count()
        {
            return Description.Count;
        }
        #endregion
    }
}
