using System.Threading;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// FrequencyChannel provides pacemaker channel support to a Signal (wave) Pipe
    /// </summary>
    public class FrequencyChannel : SeparatorChannel
    {
        /// <summary>
        /// Time of the last pace pulse calculated from the isochronous pace pulse
        /// </summary>
        public float PulseTime; // Microseconds

        /// <summary>
        /// Time of the pace pulse calculated from the previous implant packet time 
        /// </summary>
        public float PrevPulseTime;

        /// <summary>
        /// Only used for Hawaii - holds the index into the implant packet
        /// that holds the data for the channel for pacing
        /// </summary>
        public byte DataIndex;  // DSP only

        /// <summary>
        /// Add a frequency channel to the wave
        /// </summary>
        /// <param name="pipeArgs">Full pipe definition</param>
        /// <param name="chanIndex">Circular wave index</param>
        /// <param name="abort">Abort event for source</param>
        public FrequencyChannel(PipeArgs pipeArgs, uint chanIndex, EventWaitHandle abort)
            : base(pipeArgs, chanIndex, abort)
        {
            // Both times start at zero until the first pace pulse is computed.
            PulseTime = 0;
            PrevPulseTime = 0;
        }
    }
}
