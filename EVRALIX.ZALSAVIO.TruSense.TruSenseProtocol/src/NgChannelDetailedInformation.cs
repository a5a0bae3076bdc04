/*
 * Two mutable value types carry per-channel settings: one holds an enable flag, a 16-bit sample
 * rate, a 16-bit filter setting, a calibration flag and a gain byte, and the other holds a channel
 * type byte and a 32-bit channel rate. Each constructor chains to this() so every field starts
 * zeroed before being assigned, and each property is a plain get/set over one field. Because both
 * are structs, setting a property on a copy leaves the original unchanged.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    public struct NgChannelDetailedInformation
    {
        private bool m_isChannelEnabled;
        private ushort m_sampleRate;
        private ushort m_filterSetting;
        private bool m_calibration;

        /// <summary>
        /// The gain is stored as the raw byte; the attribute on both the field and the property
        /// names BioPotentialGain only for display formatting.
        /// </summary>
        [MxMessageValueDisplayFormatting(typeof(BioPotentialGain))]
        private byte m_gain;

        /// <summary>
        /// Chaining to this() zero-initializes the struct, so the constructor does not depend on
        /// the order the fields are assigned in.
        /// </summary>
        public NgChannelDetailedInformation(bool enabled, ushort rate, ushort filter, bool calibration, byte gain)
            : this()
        {
            m_isChannelEnabled = enabled;
            m_sampleRate = rate;
            m_filterSetting = filter;
            m_calibration = calibration;
            m_gain = gain;
        }
        public bool Enabled
        {
            get { return m_isChannelEnabled; }
            set { m_isChannelEnabled = value; }
        }
        public ushort Rate
        {
            get { return m_sampleRate; }
            set { m_sampleRate = value; }
        }
        public ushort Filter
        {
            get { return m_filterSetting; }
            set { m_filterSetting = value; }
        }
        public bool Calibration
        {
            get { return m_calibration; }
            set { m_calibration = value; }
        }

        [MxMessageValueDisplayFormatting(typeof(BioPotentialGain))]
        public byte Gain
        {
            get { return m_gain; }
            set { m_gain = value; }
        }

    }

    /// <summary>
    /// Unlike Rate in NgChannelDetailedInformation, which is a ushort, ChannelRate here is 32-bit.
    /// </summary>
    public struct NgChannelHwInformation
    {
        private byte m_channelType;
        private uint m_channelRate;

        public NgChannelHwInformation(byte channelType, uint channelRate)
            : this()
        {
            m_channelType = channelType;
            m_channelRate = channelRate;
        }
        public byte ChannelType
        {
            get { return m_channelType; }
            set { m_channelType = value; }
        }
        public uint ChannelRate
        {
            get { return m_channelRate; }
            set { m_channelRate = value; }
        }

    }
}
