/*
 * Holds the runtime state for one configured implant: mode-change commands, link and power flags,
 * last accelerometer readings, receiver signal strengths and a queue of deferred messages. The
 * constructor derives everything structural from the implant's configuration and throws if any of
 * it is missing: per-channel sample buffers, the accelerometer channel indexes, the product
 * information looked up by model, and a cached second of NaN packets. OutgoingModeChangeCmd and
 * IncomingModeChangeEvt move a suppression deadline that SendLatentMessages checks before the
 * queue may be drained. GetNaNDataPackets stamps copies of the cached packets for a given time.
 */
using System;
using System.Collections.Generic;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using System.Linq;


namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer {
	public class ImplantStatus	{
		private readonly ConfigImplant mImplant;
		private readonly ImplantInfo mImplantInfo;
		/// <summary>
		/// Deadline before which latent messages are held back; set by OutgoingModeChangeCmd and
		/// cleared by IncomingModeChangeEvt.
		/// </summary>
		private DateTime mLatentMessageExpiration;
		private readonly float[] mTrxRssiStrength;
		public const int LatentMessageRetryTime = 15;

	    private float[][] mFloatArray;
	    private int mAccelerometerXIndex;
	    private int mAccelerometerYIndex;
	    private int mAccelerometerZIndex;
	    private ClcStatus mClcStatus;
	    private uint? mLastPacketTimestamp;
	    private NgCmdSetImplantMode mBeginDesiredImplantMode;
	    private NgCmdSetImplantMode mEndDesiredImplantMode;
	    private NgRspGetImplantInformation mLastImplantInformation;
	    /// <summary>
	    /// Each entry pairs the time a message becomes due with the message; SendLatentMessages
	    /// compares the head's time against the current UTC time.
	    /// </summary>
	    private readonly SafeQueue<Pair<DateTime, MxMessage>> mLatentMessageQueue = new SafeQueue<Pair<DateTime, MxMessage>>();
	    private bool mImplantInRange = true;
	    private bool mImplantConfigured;
	    private bool mImplantJoined;
	    private bool mInPowerLowMode;
	    private bool mSourceConnected;
	    private DacssCommStatusCodes mLastCommStatusCode;
	    private float mLastX;
	    private float mLastY;
	    private float mLastZ;
	    private PowerMode mCurrentPowerMode = PowerMode.Medium;
	    private uint mLastActivityPacketTimestamp;
	    private readonly List<DataPacket> mCachedNaNDataPackets = new List<DataPacket>();    // Instead of real-time data when we're not on

	    private object mSynchRoot = new object();
	    /// <summary>
	    /// The assignments before the null check are plain defaults. Everything after it reads the
	    /// implant, and InitNaNDataPackets and FindAccelerometers go through the Implant property,
	    /// so mImplant must be assigned first.
	    /// </summary>
	    public ImplantStatus(ConfigImplant implant)	    {
            LastCommStatusCode = DacssCommStatusCodes.Operational;
            SourceConnected = true;
            ImplantJoined = false;
            ImplantConfigured = false;
            LastPacketTimestamp = null;
            if (implant == null) {
                throw new DacssExceptionNullValue("Implant");
            }
            mImplant = implant;

            // Eight receiver slots start as NaN, meaning no reading yet; TrxRssiStrength returns
            // this same array, so callers update it in place.
            mTrxRssiStrength = new float[8];
            for (int i = 0; i < mTrxRssiStrength.Length; i++) {
                mTrxRssiStrength[i] = float.NaN;
            }

            // Start the mode change process
            BeginDesiredImplantMode = StartupImplantMode;
            BeginDesiredImplantMode.ImplantId = implant.Serial;

            // Allocates one buffer per channel, sized to the channel's SampRateUser cast to int,
            // so a fractional rate is truncated; for example, a channel at 250 gets 250 floats.
            FloatArray = new float[implant.Channels.Count][];
            for (int ch = 0; ch < implant.Channels.Count; ch++) {
                FloatArray[ch] = new float[(int)implant.Channels[ch].SampRateUser];
            }

            InitNaNDataPackets();
            FindAccelerometers();

	        // Product information is looked up by implant model, and an unknown model fails
	        // construction.
	        mImplantInfo = ProductDefinitionResource.Resource.FindImplantInfo(Implant.Model);

	        if (mImplantInfo == null) {
	            throw new DacssExceptionNullValue("mImplantInfo");
	        }

	        SystemLogger.Instance.LogInfo("Implant_Create_For_Implant_WIth_Serial_Number_0",implant.Serial);
        }
        /// <summary>
        /// Builds a new Standby command for the implant's serial on each read, using 0 as the
        /// serial when no implant is set.
        /// </summary>
        public NgCmdSetImplantMode StartupImplantMode {
            get {
                return new NgCmdSetImplantMode((uint)(Implant!=null ? Implant.Serial:0), 
                    (byte) ImplantModes.Standby, 0, 0);
            }
        }

	    public float[][] FloatArray {
	        get { return mFloatArray; }
	        private set { mFloatArray = value; }
	    }

	    public int AccelerometerXIndex {
	        get { return mAccelerometerXIndex; }
	        private set { mAccelerometerXIndex = value; }
	    }

	    public int AccelerometerYIndex {
	        get { return mAccelerometerYIndex; }
	        private set { mAccelerometerYIndex = value; }
	    }

	    public int AccelerometerZIndex {
	        get { return mAccelerometerZIndex; }
	        private set { mAccelerometerZIndex = value; }
	    }

        /// <summary>
        /// Scans all channels and records the indexes of the X, Y and Z activity channels; if a
        /// type appears twice, the later channel wins. Any missing axis leaves -1 and throws, with
        /// all three indexes in the message.
        /// </summary>
        private void FindAccelerometers() {
            AccelerometerXIndex = -1;
            AccelerometerYIndex = -1;
            AccelerometerZIndex = -1;

            for (int i = 0; i < Implant.Channels.Count; i++) {
                if (Implant.Channels[i].DataType == ChannelDataTypes.ActivityX) {
                    AccelerometerXIndex = i;
                } else if (Implant.Channels[i].DataType == ChannelDataTypes.ActivityY) {
                    AccelerometerYIndex = i;
                } else if (Implant.Channels[i].DataType == ChannelDataTypes.ActivityZ) {
                    AccelerometerZIndex = i;
                }
            }


            if (AccelerometerXIndex == -1 || AccelerometerYIndex == -1 || AccelerometerZIndex == -1) {
                throw new DacssExceptionInvalidCondition("Accelerometer_10Index_Not_Configured",AccelerometerXIndex,AccelerometerYIndex,AccelerometerZIndex);
            }
        }
        public ClcStatus ClcStatus {
            get {
                return mClcStatus;
            }
            set {
                mClcStatus = value;
            }
        }
        public ConfigImplant Implant {
            get {
                return mImplant;
            }
        }
        public uint? LastPacketTimestamp {
            get { return mLastPacketTimestamp; }
            set { mLastPacketTimestamp = value; }
        }
        public NgCmdSetImplantMode BeginDesiredImplantMode {
            get {
                return mBeginDesiredImplantMode;
            }
            set {
                mBeginDesiredImplantMode = value;
            }
        }
        public NgCmdSetImplantMode EndDesiredImplantMode {
            get {
                return mEndDesiredImplantMode;
            }
            set {
                mEndDesiredImplantMode = value;
            }
        }

        public NgRspGetImplantInformation LastImplantInformation {
            get {
                return mLastImplantInformation;
            }
            set {
                mLastImplantInformation = value;
            }
        }
	    public float[] TrxRssiStrength {
	        get {
	            return mTrxRssiStrength;
	        }
	    }

	    public SafeQueue<Pair<DateTime, MxMessage>> LatentMessageQueue
	    {
	        get { return mLatentMessageQueue; }
	    }

	    /// <summary>
	    /// True only when the queue is non-empty, the deadline set by OutgoingModeChangeCmd has
	    /// passed, and the head entry's time is not in the future. Only the head is checked, so a
	    /// head that is not yet due blocks everything behind it. Count and Peek are read under the
	    /// queue's SyncRoot lock.
	    /// </summary>
	    public bool SendLatentMessages {
            get {
                lock (mLatentMessageQueue.SyncRoot) {
                    if (mLatentMessageQueue.Count > 0) {
                        DateTime dtnow = DateTime.UtcNow;
                        // Check against the time we last asked the implant to be awake
                        if (mLatentMessageExpiration <= dtnow) {
                            return mLatentMessageQueue.Peek().First <= dtnow;
                        } else {
                            SystemLogger.Instance.LogTrace("Implant_SuppressingLatent_Messages_0",Implant.Serial);
                            return false;
                        }
                    } else {
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// A general message from a nonzero device resets the deadline to DateTime's default, which
        /// is earlier than any current time, so SendLatentMessages stops suppressing at once.
        /// </summary>
        public void IncomingModeChangeEvt(NgEvtMatrixGeneralMessage generalMsg) {
            if (generalMsg.DeviceId != 0) {
                mLatentMessageExpiration = default(DateTime);
            }
        }
        /// <summary>
        /// Each outgoing mode change pushes the deadline out from now: 10 seconds when ImplantId is
        /// uint.MaxValue, 36 seconds otherwise. A command sent at time T for a specific implant
        /// holds latent messages until T plus 36 seconds unless IncomingModeChangeEvt clears the
        /// deadline sooner.
        /// </summary>
        public void OutgoingModeChangeCmd(NgCmdSetImplantMode ngSetImplantMode) {
            if (ngSetImplantMode.ImplantId == uint.MaxValue) {
                // We should have caught the connection event by now but since we don't
                // have a reading of BTLE_TIME's value and are using DEVICE_TIME we can go a little longer
                mLatentMessageExpiration = DateTime.UtcNow.AddSeconds(10);
            } else {
                // Longer for destination_addresses
                mLatentMessageExpiration = DateTime.UtcNow.AddSeconds(36);
            }
        }
        public bool ImplantInRange {
            get {
                return mImplantInRange;
            }
            set {
                mImplantInRange = value;
            }
        }

	    public bool ImplantConfigured {
            get {
                return mImplantConfigured;
            }
            set {
                mImplantConfigured = value;
            }
        }
        public bool ImplantJoined {
            get {
                return mImplantJoined;
            }
            set {
                mImplantJoined = value;
            }
        }
        /// <summary>
        /// Sums SampRateUser over enabled channels with ChannelId 1 to 4; for example, enabled
        /// channels 1 at 250 and 3 at 100 give 350, while a disabled channel 2 adds nothing. Each
        /// rate is truncated to uint before adding.
        /// </summary>
        private uint CalculateMediumPowerSampleRateTotal {
            get {
                uint totalSps = 0;
                foreach (ConfigChannel channel in Implant.Channels) {
                    if (channel.EnableChannel) {
                        if (channel.ChannelId >= 1 && channel.ChannelId <= 4) {
                            totalSps += (uint)channel.SampRateUser;
                        }
                    }
                }
                return totalSps;
            }
        }
        /// <summary>
        /// Does the same summation for enabled channels with ChannelId 5 to 12.
        /// </summary>
        private uint CalculateLowPowerSampleRateTotal {
            get {
                uint totalSps = 0;
                foreach (ConfigChannel channel in Implant.Channels) {
                    if (channel.EnableChannel) {
                        if (channel.ChannelId >= 5 && channel.ChannelId <= 12) {
                            totalSps += (uint)channel.SampRateUser;
                        }
                    }
                }
                return totalSps;
            }
        }
        public bool InPowerLowMode {
            get {
                return mInPowerLowMode;
            }
            set {
                mInPowerLowMode = value;
            }
        }
        public bool SourceConnected {
            get {
                return mSourceConnected;
            }
            set {
                mSourceConnected = value;
            }
        }
        public DacssCommStatusCodes LastCommStatusCode {
            get {
                return mLastCommStatusCode;
            }
            set {
                mLastCommStatusCode = value;
            }
        }
        public float LastX {
            get {
                return mLastX;
            }
            set {
                mLastX = value;
            }
        }

        public float LastY {
            get {
                return mLastY;
            }
            set {
                mLastY = value;
            }
        }

        public float LastZ {
            get {
                return mLastZ;
            }
            set {
                mLastZ = value;
            }
        }
        public uint LastActivityPacketTimestamp {
            get {
                return mLastActivityPacketTimestamp;
            }
            set {
                mLastActivityPacketTimestamp = value;
            }
        }

        public ImplantInfo ProductImplantInfo {
            get {
                return mImplantInfo;
            }
        }


        /// <summary>
        /// Builds ten packets, one per tenth of a second, so GetNaNDataPackets can cover a second
        /// without rebuilding them. Disabled channels are left out, and the timestamps are
        /// placeholders replaced later.
        /// </summary>
        private void InitNaNDataPackets() {
            // We will fill one second's worth of samples
            mCachedNaNDataPackets.Clear();
            for (int i = 0; i < 10; i++) {
                var packet = new DataPacket { DataSourceId = (int)Implant.Serial, Timestamp = DateTimeUtil.ZeroTimeT() };
                foreach (ConfigChannel channel in Implant.Channels) {
                    if (channel.EnableChannel) {
                        // Add a single NaN value to the packets before the sample rate
                        if (channel.SampRateUser == 1) {
                            // First packet only
                            if (i == 0) {
                                // A channel at one sample per second gets a single NaN, in the
                                // first packet only, since it cannot be split across ten packets.
                                var singleNaN = new ChannelPacket { ChannelId = (int)channel.ChannelId, ChannelData = new float[] { Single.NaN } };
                                packet.ChannelPackets.Add(singleNaN);
                            }
                        } else {
                            // Integer division spreads the rate over ten packets: 250 gives 25 per
                            // packet, 25 gives 2 per packet (20 per second, remainder dropped),
                            // and any rate below 10 other than 1 gives empty arrays.
                            uint samplesPerPacket = (uint)channel.SampRateUser / 10U;
                            var nan = new ChannelPacket { ChannelId = (int)channel.ChannelId, ChannelData = new float[samplesPerPacket] };
                            for (int s = 0; s < samplesPerPacket; s++) {
                                nan.ChannelData[s] = Single.NaN;
                            }
                            packet.ChannelPackets.Add(nan);
                        }
                    }
                }

				foreach (var softchan in Implant.SoftChannels)
				{
					// Soft channels appear only in the first packet, keyed by their source rather
					// than by a channel number.
					if (softchan.EnableChannel && i == 0) {
						var singleNaN = new ChannelPacket {
								ChannelId = (int) softchan.SoftChannelSource,
								ChannelData = new[] { Single.NaN }
						};
				        // The two sample-rate-total sources carry the total computed from the
				        // enabled channels instead of NaN, while every other source stays NaN.
				        switch (softchan.SoftChannelSource) {
				            case SoftChannelSources.MediumPowerSampleRateTotal:
				                singleNaN.ChannelData[0] = CalculateMediumPowerSampleRateTotal;
				                break;
				            case SoftChannelSources.LowPowerSampleRateTotal:
				                singleNaN.ChannelData[0] = CalculateLowPowerSampleRateTotal;
				                break;
				            default:
				                singleNaN.ChannelData[0] = Single.NaN;
				                break;
				        }
				        packet.ChannelPackets.Add(singleNaN);
					}
				}

                mCachedNaNDataPackets.Add(packet);
            }
        }
        /// <summary>
        /// A settable lock object, separate from the queue's SyncRoot used by SendLatentMessages.
        /// </summary>
        public object SynchRoot {
            get {
                return mSynchRoot;
            }
            set {
                mSynchRoot = value;
            }
        }

        public PowerMode CurrentPowerMode {
            get {
                return mCurrentPowerMode;
            }
            set {
                mCurrentPowerMode = value;
            }
        }

        /// <summary>
        /// Returns ten copies of the cached packets stamped dt, dt+0.1 s, and so on up to dt+0.9 s.
        /// The timestamps are set on the copies, and the cache holds the ten packets built in the
        /// constructor.
        /// </summary>
        public List<DataPacket> GetNaNDataPackets(DateTime dt) {
            var retVal = new List<DataPacket>();
            // We fill with packets representing each 1/10th second
            for (int i = 0; i < 10; i++) {
                var dp = mCachedNaNDataPackets[i].ShallowClone();
                dp.Timestamp = dt.AddSeconds(i * 0.1);
                retVal.Add(dp);
            }
            return retVal;
        }
    }
}
