/*
 * Plain data holder for one alarm: the channel and parameter it watches, its high and low limits,
 * enabled and set flags, a condition string and display names. Every member is a public get/set
 * property over a private field with no validation, so any value can change after construction.
 * The constructor stores the channel as given and also adds one to the alarm and channel indexes
 * to form display indexes.
 */
namespace Garrezo.Objects
{
    public class AlarmValue
    {
        /// <summary>
        /// One more than the alarm index passed to the constructor; the raw alarm index itself is
        /// not kept.
        /// </summary>
        private int displayableAlarmIndex;
        private int channel;
        private int parameter;
        private float high;
        private float low;
        private bool enabled;
        private bool set;
        private string cond;
        private string channelName;
        private string parameterName;
        /// <summary>
        /// Channel plus one, set only by the constructor; later changes to Channel do not update
        /// it, so the two must be set together.
        /// </summary>
        private int displayableChannelIndex;
        /// <summary>
        /// High and Low are stored as given, and nothing checks their order. Example: alarmIndex 0
        /// and channel 3 give DisplayableAlarmIndex 1, Channel 3 and DisplayableChannelIndex 4.
        /// </summary>
        public AlarmValue(int alarmIndex, int channel, int parameter, float high, float low, bool enable, bool alarmSet, string cond, string channelName, string parameterName)
        {
            this.DisplayableAlarmIndex = alarmIndex + 1;
            this.Channel = channel;
            this.DisplayableChannelIndex = channel + 1;
            this.Parameter = parameter;
            this.High = high;
            this.Low = low;
            this.Enabled = enable;
            // The alarmSet argument feeds Set and enable feeds Enabled; the two flags are
            // independent of each other.
            this.Set = alarmSet;
            this.Cond = cond;
            this.ChannelName = channelName;
            this.ParameterName = parameterName;
        }
        public int DisplayableAlarmIndex
        {
            get
            {
                return this.displayableAlarmIndex;
            }
            set
            {
                this.displayableAlarmIndex = value;
            }
        }
        public int Channel
        {
            get
            {
                return this.channel;
            }
            set
            {
                this.channel = value;
            }
        }
        public int Parameter
        {
            get
            {
                return this.parameter;
            }
            set
            {
                this.parameter = value;
            }
        }
        public float High
        {
            get
            {
                return this.high;
            }
            set
            {
                this.high = value;
            }
        }
        public float Low
        {
            get
            {
                return this.low;
            }
            set
            {
                this.low = value;
            }
        }
        public bool Enabled
        {
            get
            {
                return this.enabled;
            }
            set
            {
                this.enabled = value;
            }
        }
        public bool Set
        {
            get
            {
                return this.set;
            }
            set
            {
                this.set = value;
            }
        }
        public string Cond
        {
            get
            {
                return this.cond;
            }
            set
            {
                this.cond = value;
            }
        }
        public string ChannelName
        {
            get
            {
                return this.channelName;
            }
            set
            {
                this.channelName = value;
            }
        }
        public string ParameterName
        {
            get
            {
                return this.parameterName;
            }
            set
            {
                this.parameterName = value;
            }
        }
        public int DisplayableChannelIndex
        {
            get
            {
                return this.displayableChannelIndex;
            }
            set
            {
                this.displayableChannelIndex = value;
            }
        }
    }
}
