/*
 * Defines the response that reports how an implant's sensor data is processed: the implant id, an
 * output data format byte, a channel count and per-channel details. Built with the parameterless
 * constructor, it reports format 3 and twelve channel slots.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;


namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Clc,
        (uint) TsOpCodes.NgRspCmdgetsensordataprocessing,
        "CLCCMD_GET_SENSOR_DATA_PROCESSING - command", 0)]
    public class NgRspGetSensorDataProcessing : MxResponseMessage
    {
        #region Constructors

        public NgRspGetSensorDataProcessing() : base((uint) TsOpCodes.NgRspCmdgetsensordataprocessing)
        {
        }

        /// <summary>
        /// channels is shallow-cloned, so replacing slots in the caller's array doesn't affect this
        /// response; channelCount is stored separately and isn't checked against the array length,
        /// and a null channels throws NullReferenceException.
        /// </summary>
        public NgRspGetSensorDataProcessing(uint implantId, byte outputDataFormat,
            ushort channelCount, NgChannelDetailedInformation[] channels) : this()
        {
            _implantId = implantId;
            _outputDataFormat = outputDataFormat;
            _channelCount = channelCount;
            _channels = (NgChannelDetailedInformation[]) channels.Clone();
        }


        #endregion

        #region Properties

        public uint ImplantId {
            get { return _implantId; }
            set { _implantId = value; }
        }

        //Data Format
        //0 raw
        //1 raw/micro-volts
        //2 filtered 
        //3 filtered/micro-volts - Default
        //4 only spikes identified by DSP algorithm

        public byte OutputDataFormat {
            get { return _outputDataFormat;}
            set { _outputDataFormat = value;  }
        }

        public ushort ChannelCount {
            get { return _channelCount; }
            set { _channelCount = value; }
        }

        /// <summary>
        /// The setter keeps the given array reference, unlike the constructor, which copies.
        /// </summary>
        public NgChannelDetailedInformation[] Channels {
            get { return _channels; }
            set { _channels = value; }
        }

        #endregion

        #region Fields

        private uint _implantId;

        private byte _outputDataFormat = 3;

        /// <summary>
        /// Twelve elements that start at their default value, matching the default _channelCount of
        /// 12.
        /// </summary>
        private NgChannelDetailedInformation[] _channels = new NgChannelDetailedInformation[12];

        private ushort _channelCount = 12;

        #endregion Fields
    }
}
