/*
 * Defines two forms of the set-user-data command and its empty response. NgCmdSetImplantUserData
 * carries the implant id and a byte array that holds sixty-four zero bytes by default.
 * NgCmdSetImplantUserDataAsZString carries the same id with the data as a string and registers
 * under the same opcode and description. The response has no fields.
 */
using System.Runtime.InteropServices;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdSetimplantuserdata,
        "CLCCMD_SET_IMPLANT_USER_DATA - command", 45)]
    public class NgCmdSetImplantUserData : MxCommandMessage
    {
        #region Constructors

        public NgCmdSetImplantUserData() : base((uint) TsOpCodes.NgCmdSetimplantuserdata)
        {
        }

        /// <summary>
        /// userData is cloned so the command keeps its own copy; its length isn't forced to 64, and
        /// a null argument throws NullReferenceException.
        /// </summary>
        public NgCmdSetImplantUserData(uint implantId, byte[] userData) : this()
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
        /// The setter keeps the given reference without copying, unlike the constructor.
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


    /// <summary>
    /// Uses the same opcode as NgCmdSetImplantUserData, so both types describe one command with the
    /// payload typed differently.
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdSetimplantuserdata,
        "CLCCMD_SET_IMPLANT_USER_DATA - command", 45)]
    public class NgCmdSetImplantUserDataAsZString : MxCommandMessage
    {
        #region Constructors

        public NgCmdSetImplantUserDataAsZString() : base((uint)TsOpCodes.NgCmdSetimplantuserdata)
        {
        }

        public NgCmdSetImplantUserDataAsZString(uint implantId, string userData) : this()
        {
            _implantId = implantId;
            _userData = userData;
        }

        #endregion

        #region Properties

        public uint ImplantId
        {
            get { return _implantId; }
            set { _implantId = value; }
        }

        public string UserData
        {
            get { return _userData; }
            set { _userData = value; }
        }

        #endregion

        #region Fields

        private uint _implantId;

        /// <summary>
        /// The attribute records a size constant of 64, but this class never truncates or pads the
        /// string; it starts empty rather than null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        private string _userData = string.Empty;

        #endregion Fields
    }


    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdsetimplantuserdata,
        "CLCCMD_SET_IMPLANT_USER_DATA - response. No payload.", 0)]
    public class NgRspSetImplantUserData : MxResponseMessage
    {
        #region Constructors

        public NgRspSetImplantUserData() : base((uint)TsOpCodes.NgRspCmdsetimplantuserdata)
        {
        }

        #endregion
    }
}
