/*
 * Plain data holders: a time range with float samples, and a TimeSegment tagged with a channel id
 * and ticks per sample.
 */
using System;
using Garrezo.WaveformFile;

namespace App.Internal
{
    internal class WaveformSnapshot
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public float[] Data { get; set; }
    }

    internal class ChannelTimeSegment : TimeSegment
    {
        public long ChannelId { get; set; }
        public long TicksPerSample { get; set; }
    }
}
