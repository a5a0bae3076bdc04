/*
 * Describes a channel's sample spacing and storage scheme. New definitions default to
 * ScaledShortStorageInfo.
 */
using System;

namespace Garrezo.WaveformFile
{
    public class ChannelDefinition
    {
        public ChannelDefinition()
        {
            DataStorageInfo = new ScaledShortStorageInfo();
        }

        public TimeSpan InterSampleSpan { get; set; }
        public IDataStorageInfo DataStorageInfo { get; set; }
    }
}
