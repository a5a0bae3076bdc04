/*
 * Defines the command that carries an implant accept list as a count followed by that many implant
 * ids. Constructing it copies the caller's id array, while ToObject rebuilds both fields from a
 * ByteVector. ToObject reads the count first because the count sizes the id array that the ids are
 * read into.
 */
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Query, MxMessageSets.Clc, (uint) TsOpCodes.NgCmdSetimplantacceptlist,
        "CLCCMD_SET_IMPLANT_ACCEPT_LIST - command", 2)]
    public class NgCmdSetImplantAcceptList : MxCommandMessage
    {
        #region Constructors

        public NgCmdSetImplantAcceptList() : base((uint) TsOpCodes.NgCmdSetimplantacceptlist)
        {
        }

        public NgCmdSetImplantAcceptList(ushort implantCount, uint[] implantIds) : this()
        {
            // The count is stored as passed and isn't checked against implantIds.Length; a null
            // implantIds throws NullReferenceException from Clone.
            _implantCount = implantCount;
            _implantIds = (uint[]) implantIds.Clone();
        }

        #endregion

        #region FromObject/ToObject Methods

        public override void ToObject(ByteVector bv, ref int startIndex)
        {
            // Moves the vector to the start of this message before the header is read; at the end
            // startIndex is set to where the cursor stopped, so the caller can continue from
            // there.
            bv.Cursor = startIndex;
            ReadHeader(bv, ref startIndex);

            var ofs = 0;
            ofs += bv.Read(ref _implantCount);

            // Example: a decoded count of 3 allocates uint[3] before the ids are read, and a count
            // of 0 leaves an empty array.
            _implantIds = new uint[_implantCount];
            ofs += bv.Read(ref _implantIds);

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

        #endregion Fields
    }
}
