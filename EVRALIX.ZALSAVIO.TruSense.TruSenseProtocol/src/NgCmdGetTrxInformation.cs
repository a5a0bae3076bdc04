/*
 * Defines the query that carries one byte naming the TRX connection to ask for information; that
 * byte is its only field, and the class sets its opcode through the base command constructor.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdGettrxinformation,
        "CLCCMD_GET_TRX_INFORMATION - query. This command from the DACSS will instruct the CLC to request information from the TRX. The payload is the port number of the TRX device to query.",
        2)]
    public class NgCmdGetTrxInformation : MxCommandMessage
    {
        #region Constructors

        public NgCmdGetTrxInformation() : base((uint) TsOpCodes.NgCmdGettrxinformation)
        {
        }

        /// <summary>
        /// Chains to this() so the opcode is set before the connection byte is stored; the
        /// parameterless form leaves the byte at zero.
        /// </summary>
        public NgCmdGetTrxInformation(byte trxConnection) : this()
        {
            _trxConnection = trxConnection;
        }

        #endregion

        #region Properties

        public byte TrxConnection {
            get { return _trxConnection; }
            set { _trxConnection = value; }
        }

        #endregion

        #region Fields

        private byte _trxConnection;

        #endregion
    }
}
