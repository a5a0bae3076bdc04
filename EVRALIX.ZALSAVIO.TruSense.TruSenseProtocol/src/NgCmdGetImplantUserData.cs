/*
 * Defines the query for an implant's user data and the response that returns it. The query carries
 * only the implant id; the response carries the id plus a user data byte array that holds
 * sixty-four zero bytes by default.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdGetimplantuserdata,
        "CLCCMD_GET_IMPLANT_USER_DATA - command", 45)]
    public class NgCmdGetImplantUserData : MxCommandMessage
    {
        #region Constructors

        public NgCmdGetImplantUserData()
            : base((uint) TsOpCodes.NgCmdGetimplantuserdata)
        {
        }

        public NgCmdGetImplantUserData(uint implantId) : this()
        {
            _implantId = implantId;
        }

        #endregion

        #region Properties

        public uint ImplantId {
            get { return _implantId; }
            set { _implantId = value; }
        }

        #endregion

        #region Fields

        private uint _implantId;

        #endregion Fields
    }

    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdgetimplantuserdata,
        "CLCCMD_SET_IMPLANT_USER_DATA - response. No payload.", 0)]
    public class NgRspGetImplantUserData : MxResponseMessage
    {
        #region Constructors

        public NgRspGetImplantUserData()
            : base((uint) TsOpCodes.NgRspCmdgetimplantuserdata)
        {
        }

        /// <summary>
        /// userData is cloned, so the response owns its own array and later writes to the caller's
        /// array don't reach it; the length is kept as passed rather than forced to 64, and a null
        /// argument throws NullReferenceException.
        /// </summary>
        public NgRspGetImplantUserData(uint implantId, byte[] userData)
            : this()
        {
            _implantId = implantId;
            _userData = (byte[]) userData.Clone();
        }

        #endregion

        #region Properties

        public uint ImplantId {
            get { return _implantId; }
            set { _implantId = value; }
        }

        /// <summary>
        /// The setter stores the reference it receives without copying, so the caller and the
        /// response then share one array.
        /// </summary>
        public byte[] UserData {
            get { return _userData; }
            set { _userData = value; }
        }

        #endregion

        #region Fields

        private uint _implantId;

        private byte[] _userData = new byte[64];

        #endregion Fields
    }
}
