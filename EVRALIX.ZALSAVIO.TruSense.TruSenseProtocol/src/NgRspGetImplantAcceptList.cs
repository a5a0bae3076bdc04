/*
 * Defines the response that returns the implant accept list as a count and the implant ids. Its
 * ToObject decodes the same layout as the set-accept-list command, reading the count before it
 * allocates the id array and fills it.
 */
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc, (uint) TsOpCodes.NgRspCmdgetimplantacceptlist,
        "CLCCMD_GET_IMPLANT_ACCEPT_LIST - response", 0)]
    public class NgRspGetImplantAcceptList : MxResponseMessage
    {
        #region Constructors

        public NgRspGetImplantAcceptList() : base((uint) TsOpCodes.NgRspCmdgetimplantacceptlist)
        {
        }

        public NgRspGetImplantAcceptList(ushort implantCount, uint[] implantIds) : this()
        {
            _implantCount = implantCount;
            // The id array is cloned, but implantCount is kept as passed rather than taken from
            // implantIds.Length.
            _implantIds = (uint[])implantIds.Clone();
        }

        #endregion

        #region FromObject/ToObject Methods

        public override void ToObject(ByteVector bv, ref int startIndex)
        {
            bv.Cursor = startIndex;
            ReadHeader(bv, ref startIndex);

            var ofs = 0;
            ofs += bv.Read(ref _implantCount);

            // The array must be allocated from the count just read before the ids are read; for
            // example, a count of 2 gives uint[2], and a count of 0 gives an empty array.
            _implantIds = new uint[_implantCount];
            ofs += bv.Read(ref _implantIds);

            // Hands back the cursor position after the ids so the caller knows where this message
            // ended.
            startIndex = bv.Cursor;
        }

        #endregion FromObject/ToObject Methods

        #region Properties

        public ushort ImplantCount {
            get { return _implantCount; }
            set { _implantCount = value; }
        }

        public uint[] ImplantIds {
            get { return _implantIds; }
            set { _implantIds = value; }
        }

        #endregion

        #region Fields

        private ushort _implantCount = 0;

        private uint[] _implantIds = new uint[0];

        #endregion
    }
}
