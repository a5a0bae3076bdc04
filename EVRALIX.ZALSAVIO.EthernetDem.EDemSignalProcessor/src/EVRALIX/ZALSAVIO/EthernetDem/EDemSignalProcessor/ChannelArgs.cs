using System.Threading;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// This is a configuration file that maps logical sesors to DataIndex channels in the EDEM.
    /// This is the sensor that the EDEM thinks is connected.
    /// It isn't the "actual" sensor which you have, depending on if you have changed it.
    /// </summary>
    public class ChanArgs
    {
        public byte DataIndex;          // Source: [ChanArgs]
        public MeanMethodEnum MeanDisposition;  // Source: [ChanArgs]
        public ushort SamplingRate;     // Source: [ChanArgs]

        public UnitType UnitType;       // Source: sampling rate, analog out, HotRod
        public float FilterCutoff;      // Source: Sampling rate, HotRod. Typically at SamplingRate/10
        public byte FilterOrder;        // Source: Sampling rate, HotRod. Typically at 4-pole.
        public bool Differential;       // Source: Special case, rare.
        public float LearnSec;          // Source: OAL user interface, # sec required to generate zero. // END Of ChanArgs
        public EvralixCirc<float> CircWave; // Source: Configured internally, NOT from firmware
        public float FullScale;         // Source: Configured internally, NOT from firmware

        public double FilterShift;      // Source: Configured internally, NOT from firmware.
        public int PacketIndex;

        // Supported by HotRod, added to support PIC format
        public readonly float[] UnitConvertVariable = new float[10];

        /// <summary>
        /// Any existing buffer is disposed before it is replaced. Sizes follow SamplingRate: a
        /// chunk of rate/10 (at least 1) and a capacity of 5 s of samples. At 1000 Hz that is 100
        /// and 5000.
        /// </summary>
        public void CreateCircWave(EventWaitHandle abortHandle = null)
        {
            if (CircWave != null)
            {
                CircWave.Dispose();
                CircWave = null;
            }

            // Integer division, so rates below 10 would give 0 without the clamp on the next line.
            uint circleSize = (uint)(SamplingRate / 10);
            if (circleSize < 1) circleSize = 1;
            CircWave = new EvralixCirc<float>(circleSize, (uint)SamplingRate * 5, abortHandle);
        }
    }

    public class HotRodChannelInfo
    {
        public float SampleOffset;
        public UnitType UnitType;
        public uint DataIndex;

        // Store the extra multiplier and destination of up to 10 Uint32 variables
        // Note that most packets have exactly 1 UnitConvertVariable defined.
        // Users may also get any of these raw UInt32 values, which may be faster.
        public uint ChannelIndex;
        public float[] UnitConvertVariable;

        // Decode/Calibration values. Back end user can ignore.
        public uint[] CalOffset;
        public float[] CalScale;
        public uint[] FieldLength;
        public uint[] FieldOffset;

        /// <summary>
        /// All five arrays hold 10 entries, matching the loop in ConvertHotRodChannel.
        /// </summary>
        public HotRodChannelInfo()
        {
            UnitConvertVariable = new float[10];
            CalOffset = new uint[10];
            CalScale = new float[10];
            FieldLength = new uint[10];
            FieldOffset = new uint[10];
        }
    }

    public class HotRodEEPROM
    {
        public const int MaxHDChannels = 20;
        public uint ModelNumber;    // Docking station Model SN
        public uint SerialNumber;   // SN of sensor
        public HotRodChannelInfo[] Channels;
        /// <summary>
        /// Every channel is pre-created so the parser can fill entries without null checks.
        /// </summary>
        public HotRodEEPROM()
        {
            Channels = new HotRodChannelInfo[MaxHDChannels];
            for (int i = 0; i < MaxHDChannels; ++i)
            {
                Channels[i] = new HotRodChannelInfo();
            }
        }
    }
}
