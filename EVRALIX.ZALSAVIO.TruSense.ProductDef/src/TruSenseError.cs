/*
 * Registers seven named code bands with ErrorMapBase, fills each band with messages keyed by
 * range.Map of raw device codes plus a catch-all at range.End, and exposes one Map method per
 * band. Callers get the shared object through Instance, pass a raw code to the Map method for its
 * source, and use the number it returns. The bands run side by side from 16000 to 17099 without
 * overlap, in this order: ClcRsp, ClcEvent, TrxEvent, ImplantEvent, ClcPostError, TrxPostError and
 * ImplantPostError.
 */
using Bootstrap;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;


namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    //
    // Provides human readable error messages based on a unique comprehensive error code.
    // This class will map the error code into meaningful strings by providing
    // CLC response definitions, CLC system events, TRX system events, implant system events,
    // CLC POST errors, TRX POST errors and implant POST errors.
    //
    public class TruSenseError : ErrorMapBase
    {
        /// <summary>
        /// The single shared object, created on the first read of Instance.
        /// </summary>
        private static TruSenseError _instance;

        /// <summary>
        /// These constants name the error categories. The bands themselves are registered and
        /// looked up with literal strings, and for the response band that literal is "ClcRsp".
        /// </summary>
        public const string ClcRspError = "ClcRspError";
        public const string ClcEvent = "ClcEvent";
        public const string TrxEvent = "TrxEvent";
        public const string ImplantEvent = "ImplantEvent";
        public const string ClcPostError = "ClcPostError";
        public const string TrxPostError = "TrxPostError";
        public const string ImplantPostError = "ImplantPostError";

        /// <summary>
        /// Private, so objects come only through Instance.
        /// </summary>
        private TruSenseError()
        {
            this.PreErr = "TruSense"; // prepended to all error strings
        }

        public static TruSenseError Instance
        {
            get
            {
                // The object is built, stored and initialized on the first read, and the same
                // object is returned on later reads.
                if (_instance == null)
                {
                    _instance = new TruSenseError();
                    _instance.Init();
                }
                return _instance;
            }
        }

        //
        // Error map code descriptions.
        // It is expected that all possible error codes are defined here.
        // 
        protected override void AddDescriptionMap()
        {
            // CLC response codes are small numbers from 1 to 11, so no base argument is given;
            // this band holds 100 codes, from 16000 to 16099.
            var range = AddRange("ClcRsp", 16000, 16099);
            this.Description.Add(range.Map(1), Messages.ClcRspInvalidCommandCode);
            this.Description.Add(range.Map(2), Messages.ClcRspInvalidParameter);
            this.Description.Add(range.Map(3), Messages.ClcRspUnknownTrxId);
            this.Description.Add(range.Map(4), Messages.ClcRspUnknownImplantId);
            this.Description.Add(range.Map(5), Messages.ClcRspImplantActiveCommandUnavailable);
            this.Description.Add(range.Map(6), Messages.ClcRspInvalidImplantConfiguration);
            this.Description.Add(range.Map(7), Messages.ClcRspImplantFactoryCfgUnavailable);
            this.Description.Add(range.Map(8), Messages.ClcRspImplantCalDataUnavailable);
            this.Description.Add(range.Map(9), Messages.ClcRspImplantNotReadyForAcquisition);
            this.Description.Add(range.Map(10), Messages.ClcRspImplantNotResponding);
            this.Description.Add(range.Map(11), Messages.ClcRspImplantOutOfRange); 
            // range.End takes the catch-all message for response codes not listed above; every
            // band below ends the same way.
            this.Description.Add(range.End, Messages.ClcRspUnknownClcError);

            // The base argument 0x3000 is the common upper part of the raw CLC event codes, so
            // entries below are written as the raw values 0x3001 to 0x300C. Codes 0x3003 to 0x3005
            // have no entry of their own.
            range = AddRange("ClcEvent", 16100, 16199, 0x3000);
            this.Description.Add(range.Map(0x3001), Messages.EventClcReset);
            this.Description.Add(range.Map(0x3002), Messages.EventClcDspError);
            this.Description.Add(range.Map(0x3006), Messages.EventClcFrameBeaconDropped);
            this.Description.Add(range.Map(0x3007), Messages.EventClcInterferenceDetected);
            this.Description.Add(range.Map(0x3008), Messages.EventClcDspIncomingQueueFull);
            this.Description.Add(range.Map(0x3009), Messages.EventClcDspOutgoingQueueFull);
            this.Description.Add(range.Map(0x300A), Messages.EventClcDspFpgaCommError);
            this.Description.Add(range.Map(0x300B), Messages.EventClcArmDspCommError);
            this.Description.Add(range.Map(0x300C), Messages.EventClcFpgaDspMemoryCrcError);
            this.Description.Add(range.End, Messages.EventClcUnknownEvent);

            // This band is the smallest, with 50 codes from 16200 to 16249. The raw TRX event
            // codes 0x2001 to 0x2005 lie only 1 to 5 above the base 0x2000.
            range = AddRange("TrxEvent", 16200, 16249, 0x2000);
            this.Description.Add(range.Map(0x2001), Messages.EventTrxReset);
            this.Description.Add(range.Map(0x2002), Messages.EventTrxError);
            this.Description.Add(range.Map(0x2003), Messages.EventTrxConnected);
            this.Description.Add(range.Map(0x2004), Messages.EventTrxDisconnected);
            this.Description.Add(range.Map(0x2005), Messages.EventTrxWrongModel);
            this.Description.Add(range.End, Messages.EventTrxUnknown);

            // This band holds 150 codes, from 16250 to 16399. The highest raw implant code,
            // 0x102D, is 45 above the base 0x1000. Codes such as 0x1014, 0x1018 and 0x101C are
            // skipped and get no entry of their own.
            range = AddRange("ImplantEvent", 16250, 16399, 0x1000);
            this.Description.Add(range.Map(0x1001), Messages.EventImplantReset);
            this.Description.Add(range.Map(0x1002), Messages.EventImplantError);
            this.Description.Add(range.Map(0x1011), Messages.EventImplantJoined);
            this.Description.Add(range.Map(0x1012), Messages.EventImplantDatastreamLost);
            this.Description.Add(range.Map(0x1013), Messages.EventImplantDetected);
            this.Description.Add(range.Map(0x1015), Messages.EventImplantJoinRequestDenied);
            this.Description.Add(range.Map(0x1016), Messages.EventImplantNotInTdmaAcceptListFull);
            this.Description.Add(range.Map(0x1017), Messages.EventImplantRemovedFromTdma);
            this.Description.Add(range.Map(0x1019), Messages.EventImplantDatastreamFound);
            this.Description.Add(range.Map(0x101A), Messages.EventImplantConfigurationSucceeded);
            this.Description.Add(range.Map(0x101B), Messages.EventImplantConfigurationFailed);
            this.Description.Add(range.Map(0x101D), Messages.EventImplantModeChangeFailed);
            this.Description.Add(range.Map(0x101E), Messages.EventImplantMagnetSwipeDetected);
            this.Description.Add(range.Map(0x101F), Messages.EventImplantDataNotReceivedByClc);
            this.Description.Add(range.Map(0x1020), Messages.EventImplantDataReceivedFromUnknownImplant);
            this.Description.Add(range.Map(0x1021), Messages.EventImplantNotEnoughChannelData);
            this.Description.Add(range.Map(0x1022), Messages.EventImplantBadHeader);
            this.Description.Add(range.Map(0x1023), Messages.EventImplantBadSensorHeader);
            this.Description.Add(range.Map(0x1024), Messages.EventImplantNoDataForEnabledChannel);
            this.Description.Add(range.Map(0x1025), Messages.EventImplantReceivedDataOnDisabledChannel);
            this.Description.Add(range.Map(0x1026), Messages.EventImplantEnteredShippingMode);
            this.Description.Add(range.Map(0x1027), Messages.EventImplantEnteredSleepMode);
            this.Description.Add(range.Map(0x1028), Messages.EventImplantEnteredStandbyMode);
            this.Description.Add(range.Map(0x1029), Messages.EventImplantEnteredActiveMode);
            this.Description.Add(range.Map(0x102A), Messages.EventImplantDataReceivedFromInactive);
            this.Description.Add(range.Map(0x102B), Messages.EventImplantChannelDependencyError);
            this.Description.Add(range.Map(0x102C), Messages.EventImplantExitedRfRange);
            this.Description.Add(range.Map(0x102D), Messages.EventImplantEnteredRfRange);
            this.Description.Add(range.End, Messages.EventImplantUnknownEvent);

            // CLC self-test codes are single bit flags from 0x0001 to 0x0100 and are mapped with
            // no base. The band from 16400 to 16699 holds 300 codes.
            range = AddRange("ClcPostError", 16400, 16699);
            this.Description.Add(range.Map(0x0001), Messages.ErrClcPostDspLoadFailure);
            this.Description.Add(range.Map(0x0002), Messages.ErrClcPostFpgaLoadFailure);
            this.Description.Add(range.Map(0x0004), Messages.ErrClcPostEepromReadFailure);
            this.Description.Add(range.Map(0x0008), Messages.ErrClcPostBootAFailure);
            this.Description.Add(range.Map(0x0010), Messages.ErrClcPostBootBFailure);
            this.Description.Add(range.Map(0x0020), Messages.ErrClcPostDataPartitionRepaired);
            this.Description.Add(range.Map(0x0040), Messages.ErrClcPostDataPartitionRepairFailure);
            this.Description.Add(range.Map(0x0080), Messages.ErrClcPostScratchPartitionRepaired);
            this.Description.Add(range.Map(0x0100), Messages.ErrClcPostScratchPartitionRepairFailure);
            this.Description.Add(range.End, Messages.ErrClcPostUnknownError);

            // The TRX self-test codes are the even values from 0x0002 to 0x0020, which makes 16
            // entries in a band of 100 codes from 16700 to 16799.
            range = AddRange("TrxPostError", 16700, 16799);
            this.Description.Add(range.Map(0x0002), Messages.ErrTrxPostBrownoutBOR);
            this.Description.Add(range.Map(0x0004), Messages.ErrTrxPostRSTNMIBOR);
            this.Description.Add(range.Map(0x0006), Messages.ErrTrxPostPMMSWBOR);
            this.Description.Add(range.Map(0x0008), Messages.ErrTrxPostWakeupFromLPMx5BOR);
            this.Description.Add(range.Map(0x000A), Messages.ErrTrxPostSecurityViolationBOR);
            this.Description.Add(range.Map(0x000C), Messages.ErrTrxPostSVSL);
            this.Description.Add(range.Map(0x000E), Messages.ErrTrxPostSVSH);
            this.Description.Add(range.Map(0x0010), Messages.ErrTrxPostSVMLOVP);
            this.Description.Add(range.Map(0x0012), Messages.ErrTrxPostSVMHOVP);
            this.Description.Add(range.Map(0x0014), Messages.ErrTrxPostPMMSWPOR);
            this.Description.Add(range.Map(0x0016), Messages.ErrTrxPostWDTTimeout);
            this.Description.Add(range.Map(0x0018), Messages.ErrTrxPostWDTPasswordViolation);
            this.Description.Add(range.Map(0x001A), Messages.ErrTrxPostFlashPasswordViolation);
            this.Description.Add(range.Map(0x001C), Messages.ErrTrxPostPLL);
            this.Description.Add(range.Map(0x001E), Messages.ErrTrxPostPERF);
            this.Description.Add(range.Map(0x0020), Messages.ErrTrxPostPMMPasswordViolation);
            this.Description.Add(range.End, Messages.ErrTrxPostUnknownError);

            // The implant self-test codes use the same even values as the TRX ones. They are
            // registered under a name of their own with a band of 300 codes, from 16800 to 17099,
            // so each source keeps its own messages.
            range = AddRange("ImplantPostError", 16800, 17099);
            this.Description.Add(range.Map(0x0002), Messages.ErrImplantPostBrownoutBOR);
            this.Description.Add(range.Map(0x0004), Messages.ErrImplantPostRSTNMIBOR);
            this.Description.Add(range.Map(0x0006), Messages.ErrImplantPostPMMSWBOR);
            this.Description.Add(range.Map(0x0008), Messages.ErrImplantPostWakeupFromLPMx5BOR);
            this.Description.Add(range.Map(0x000A), Messages.ErrImplantPostSecurityViolationBOR);
            this.Description.Add(range.Map(0x000C), Messages.ErrImplantPostSVSL);
            this.Description.Add(range.Map(0x000E), Messages.ErrImplantPostSVSH);
            this.Description.Add(range.Map(0x0010), Messages.ErrImplantPostSVMLOVP);
            this.Description.Add(range.Map(0x0012), Messages.ErrImplantPostSVMHOVP);
            this.Description.Add(range.Map(0x0014), Messages.ErrImplantPostPMMSWPOR);
            this.Description.Add(range.Map(0x0016), Messages.ErrImplantPostWDTTimeout);
            this.Description.Add(range.Map(0x0018), Messages.ErrImplantPostWDTPasswordViolation);
            this.Description.Add(range.Map(0x001A), Messages.ErrImplantPostFlashPasswordViolation);
            this.Description.Add(range.Map(0x001C), Messages.ErrImplantPostPLL);
            this.Description.Add(range.Map(0x001E), Messages.ErrImplantPostPERF);
            this.Description.Add(range.Map(0x0020), Messages.ErrImplantPostPMMPasswordViolation);
            this.Description.Add(range.End, Messages.ErrImplantPostUnknownError);
        }

        /// <summary>
        /// GetRange is given the same literal as AddRange in AddDescriptionMap. If the spelling
        /// changes in only one place, this lookup no longer finds the implant event band.
        /// </summary>
        public int MapImplantEventCode(int code)
        {
            return GetRange("ImplantEvent").Map(code);
        }

        /// <summary>
        /// Looks up the TRX event band, whose base is 0x2000, so callers pass the raw code, for
        /// example 0x2003.
        /// </summary>
        public int MapTrxEventCode(int code)
        {
            return GetRange("TrxEvent").Map(code);
        }

        /// <summary>
        /// Looks up the CLC event band, whose base is 0x3000; callers pass raw codes such as
        /// 0x3007.
        /// </summary>
        public int MapClcEventCode(int code)
        {
            return GetRange("ClcEvent").Map(code);
        }

        /// <summary>
        /// Uses the band registered as "ClcRsp", not the ClcRspError constant's text, and takes the
        /// raw response numbers 1 to 11.
        /// </summary>
        public int MapClcRspCode(int code)
        {
            return GetRange("ClcRsp").Map(code);
        }

        /// <summary>
        /// Looks up the implant self-test band, which takes the even raw codes from 0x0002 to
        /// 0x0020.
        /// </summary>
        public int MapImplantPostError(int code)
        {
            return GetRange("ImplantPostError").Map(code);
        }

        /// <summary>
        /// Looks up the TRX self-test band, which takes the same even raw codes as the implant
        /// self-test band.
        /// </summary>
        public int MapTrxPostError(int code)
        {
            return GetRange("TrxPostError").Map(code);
        }

        /// <summary>
        /// Looks up the CLC self-test band, whose raw codes are single bit flags such as 0x0040.
        /// </summary>
        public int MapClcPostError(int code)
        {
            return GetRange("ClcPostError").Map(code);
        }
    }
}
