using System;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
    /// <summary>
    /// The eDEM's error codes for the host's events: the eDEM response codes keep their own numbers
    /// ("MatrixErrors", 1 to 98, anything else the range end 99), the POST error bits, implant, receiver and
    /// eDEM event codes and the signal processor's notifications get bands of their own. Each code is
    /// described by the name the protocol gives it.
    /// </summary>
    public class EdemError : ErrorMapBase
    {
        public const string MatrixErrors = "MatrixErrors";
        public const string PostErrors = "PostErrors";
        public const string ImplantEvents = "ImplantEvents";
        public const string RxEvents = "RxEvents";
        public const string EdemEvents = "EdemEvents";

        private static EdemError _instance;

        private EdemError()
        {
            PreErr = "eDEM";
        }

        public static EdemError Instance
        {
            get
            {
                if (_instance == null)
                {
                    var instance = new EdemError();
                    instance.Init();
                    _instance = instance;
                }
                return _instance;
            }
        }

        protected override void AddDescriptionMap()
        {
            var range = AddRange(MatrixErrors, 0, 99);
            foreach (EdemResponseMsgErrorCodes code in Enum.GetValues(typeof(EdemResponseMsgErrorCodes)))
            {
                int mapped = range.Map((int)code);
                if (code > 0 && mapped != range.End && !Description.ContainsKey(mapped))
                {
                    Description.Add(mapped, code.ToString());
                }
            }
            Description.Add(range.End, EdemResponseMsgErrorCodes.UnspecifiedError.ToString());

            // One code per POST error bit: bit n gives Start + n.
            range = AddRange(PostErrors, 17000, 17099);
            foreach (MatrixPostErrorMasks bit in Enum.GetValues(typeof(MatrixPostErrorMasks)))
            {
                if (bit != MatrixPostErrorMasks.Good && !Description.ContainsKey(MapEdemPostError((int)bit)))
                {
                    Description.Add(MapEdemPostError((int)bit), bit.ToString());
                }
            }
            Description.Add(range.End, "PostError");

            AddEventRange(ImplantEvents, 17100, (int)EdemEvtMxGenMsgCodes.DeviceCodeImplant);
            AddEventRange(RxEvents, 17200, (int)EdemEvtMxGenMsgCodes.DeviceCodeRx);
            AddEventRange(EdemEvents, 17300, (int)EdemEvtMxGenMsgCodes.DeviceCodeMatrix);

            // The signal processor's notifications (1: implant id changed, 2: processing error) under the
            // range name the transformer reads from its string table.
            range = AddRange(StringTable.DecodeString(8731), 17400, 17409, 0);
            Description.Add(range.Map(1), "IdChanged");
            Description.Add(range.Map(2), "PhysioTelError");
            Description.Add(range.End, "SignalProcessor");
        }

        /// <summary>
        /// Event codes 0xN000..0xNFFF of one device kind; the described ones are the 0xNE.. codes of
        /// EdemEvtMxGenMsgCodes.
        /// </summary>
        private void AddEventRange(string name, int start, int deviceCode)
        {
            var range = AddRange(name, start, start + 99, deviceCode | 0xE00);
            foreach (EdemEvtMxGenMsgCodes code in Enum.GetValues(typeof(EdemEvtMxGenMsgCodes)))
            {
                int value = (int)code;
                if ((value & 0xF000) == deviceCode && (value & 0xF00) == 0xE00 && !Description.ContainsKey(range.Map(value)))
                {
                    Description.Add(range.Map(value), code.ToString());
                }
            }
            Description.Add(range.End, name);
        }

        /// <summary>
        /// A response code of the eDEM into the "MatrixErrors" range; DACSS's own codes (15000-15999, such
        /// as a timeout) stay as they are.
        /// </summary>
        public int MapEdemRspCode(int code)
        {
            if (IsInRange(Codes.Local.DacssCodes, code))
            {
                return code;
            }
            return MapToRange(MatrixErrors, code);
        }

        /// <summary>
        /// One POST error bit (MatrixPostErrorMasks) to its code: bit n gives Start + n.
        /// </summary>
        public int MapEdemPostError(int errorBit)
        {
            var range = GetRange(PostErrors);
            for (int n = 0; n < 31; n++)
            {
                if (errorBit == 1 << n)
                {
                    return range.Map(n);
                }
            }
            return range.End;
        }

        public int MapImplantEventCode(int code)
        {
            return MapToRange(ImplantEvents, code);
        }

        public int MapRxEventCode(int code)
        {
            return MapToRange(RxEvents, code);
        }

        public int MapEdemEventCode(int code)
        {
            return MapToRange(EdemEvents, code);
        }
    }
}
