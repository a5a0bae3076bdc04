/*
 * Holds the runtime state of one configured implant: its desired sampling mode, enable and disable
 * window, power and connection flags, and a signal processor that takes in its data packets.
 * Incoming mode-change events and outgoing mode commands move a comms-wait deadline, and that
 * deadline decides when queued latent messages may be released. Creating, stopping and feeding the
 * signal processor all take the same lock, so a packet cannot reach a processor while another
 * thread is disposing or replacing it. ProcessDataMessage does nothing until InitSignalProcessor
 * has created a processor.
 */
using System;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.Common.SafeCollections;
using EVRALIX.ZALSAVIO;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
	public class ImplantStatus
	{
		private readonly ConfigImplant implant;

		private readonly ImplantInfo productImplantInfo;

		/// <summary>
		/// Raw time taken from an ImplantStopped event; 0 means no stop is confirmed and is
		/// restored by started or running events.
		/// </summary>
		private uint confirmedStopTime;

		private EDemCmdSetSamplingmode desiredImplantMode;

		/// <summary>
		/// Set ahead by OutgoingModeChangeCmd and reset to default by any incoming mode event;
		/// while it lies in the future, latent messages stay queued.
		/// </summary>
		private DateTime awaitingCommsUntil;

		private bool implantConfigured;

		private DacssCommStatusCodes lastCommStatusCode;

		private SignalProcessor signalProcessor;

		public const int LatentMessageRetryTime = 15;

		private EdemStatus edemStatus;

		/// <summary>
		/// With enable at MaxValue and disable at MinValue, IsEnabled starts out false because
		/// MaxValue is never reached.
		/// </summary>
		private DateTime enableUtcTime = DateTime.MaxValue;

		private DateTime disableUtcTime = DateTime.MinValue;

		private uint lastPacketIndex;

		private uint? lastPacketTimestamp;

		private readonly SafeQueue<Pair<DateTime, MxMessage>> latentMessageQueue = new SafeQueue<Pair<DateTime, MxMessage>>();

		private bool sourceConnected = true;

		private PowerMode currentPowerMode = PowerMode.Sleep;

		private object synchRoot = new object();

		private readonly object signalProcessorLock = new object();

		/// <summary>
		/// Builds a new instance on each read, so the constructor stamping an id onto the desired
		/// mode leaves later reads of this property unchanged.
		/// </summary>
		public EDemCmdSetSamplingmode StartupImplantMode => new EDemCmdSetSamplingmode(0uL, 0, 0u, 0u);

		public EdemStatus EdemStatus
		{
			get
			{
				return edemStatus;
			}
			set
			{
				edemStatus = value;
			}
		}

		public ConfigImplant Implant => implant;

		public DateTime ConfirmedStopTime => DateTimeUtil.ToDateTime(confirmedStopTime);

		/// <summary>
		/// The later of the two times decides. Enable 10:00 with disable 09:00 gives enabled from
		/// 10:00 onward; enable 10:00 with disable 12:00 gives enabled at any time up to 12:00.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				if (EnableUtcTime > DisableUtcTime)
				{
					return EnableUtcTime <= DateTime.UtcNow;
				}
				return DisableUtcTime >= DateTime.UtcNow;
			}
		}

		public uint? LastPacketTimestamp
		{
			get
			{
				return lastPacketTimestamp;
			}
			private set
			{
				lastPacketTimestamp = value;
			}
		}

		public uint LastPacketIndex
		{
			get
			{
				return lastPacketIndex;
			}
			private set
			{
				lastPacketIndex = value;
			}
		}

		public EDemCmdSetSamplingmode DesiredImplantMode
		{
			get
			{
				return desiredImplantMode;
			}
			set
			{
				desiredImplantMode = value;
			}
		}

		public DateTime EnableUtcTime
		{
			get
			{
				return enableUtcTime;
			}
			set
			{
				enableUtcTime = value;
			}
		}

		public DateTime DisableUtcTime
		{
			get
			{
				return disableUtcTime;
			}
			set
			{
				disableUtcTime = value;
			}
		}

		public SafeQueue<Pair<DateTime, MxMessage>> LatentMessageQueue => latentMessageQueue;

		/// <summary>
		/// True only when the queue is not empty, no comms wait is pending, and the release time
		/// paired with the head message has passed; only the head entry is checked.
		/// </summary>
		public bool SendLatentMessages
		{
			get
			{
				// Holding the queue's own lock keeps the count check and the Peek consistent with
				// other threads using the queue.
				lock (latentMessageQueue.SyncRoot)
				{
					if (latentMessageQueue.Count == 0)
					{
						return false;
					}
					DateTime utcNow = DateTime.UtcNow;
					if (awaitingCommsUntil > utcNow)
					{
						SystemLogger.Instance.LogTrace("Leaving latent messages on queue for Implant serial {0} because we are still awaiting implant comms events.", Implant.Serial);
						return false;
					}
					return latentMessageQueue.Peek().First <= utcNow;
				}
			}
		}

		public bool ImplantConfigured
		{
			get
			{
				return implantConfigured;
			}
			set
			{
				implantConfigured = value;
			}
		}

		public bool SourceConnected
		{
			get
			{
				return sourceConnected;
			}
			set
			{
				sourceConnected = value;
			}
		}

		public DacssCommStatusCodes LastCommStatusCode
		{
			get
			{
				return lastCommStatusCode;
			}
			set
			{
				lastCommStatusCode = value;
			}
		}

		public ImplantInfo ProductImplantInfo => productImplantInfo;

		public object SynchRoot
		{
			get
			{
				return synchRoot;
			}
			set
			{
				synchRoot = value;
			}
		}

		public PowerMode CurrentPowerMode
		{
			get
			{
				return currentPowerMode;
			}
			set
			{
				currentPowerMode = value;
			}
		}

		public ImplantStatus(ConfigImplant implant)
		{
			if (implant == null)
			{
				throw new DacssExceptionNullValue("ConfigImplant not allowed when creating ImplantStatus");
			}
			this.implant = implant;
			desiredImplantMode = StartupImplantMode;
			// Stamps the startup mode with this implant's aggregate id so later mode commands
			// address it.
			desiredImplantMode.ImplantId = implant.AggregateImplantId;
			// Construction fails if the product definition has no entry for the implant's model.
			productImplantInfo = EDemProductDefinitionResource.Resource.FindImplantInfo(Implant.Model);
			if (productImplantInfo == null)
			{
				throw new DacssExceptionNullValue("Product def lacks implant model");
			}
			SystemLogger.Instance.LogInfo("ImplantStatus created, serial '{0}', model '{1}'", implant.Serial, implant.Model);
		}

		public void IncomingModeChangeEvt(EDemEvtMatrixGeneralMessage generalMsg)
		{
			SystemLogger.Instance.LogInfo(string.Format("Implant Mode change incoming event, code: {0}", (EdemEvtMxGenMsgCodes)generalMsg.MessageCode));
			awaitingCommsUntil = default(DateTime);
			// Codes not defined in the enum are mapped to Unknown, which matches no case and
			// changes nothing beyond clearing the wait.
			switch (Enum.IsDefined(typeof(EdemEvtMxGenMsgCodes), (int)generalMsg.MessageCode) ? (EdemEvtMxGenMsgCodes)generalMsg.MessageCode : EdemEvtMxGenMsgCodes.Unknown)
			{
			case EdemEvtMxGenMsgCodes.ImplantStopped:
				SystemLogger.Instance.LogInfo("Implant {0} confirmed stop as of time {1}", Implant.Serial, generalMsg.Time);
				confirmedStopTime = generalMsg.Time;
				// A confirmed stop disposes the processor, so later packets are dropped until it
				// is initialised again.
				StopSignalProcessor();
				break;
			case EdemEvtMxGenMsgCodes.ImplantStarted:
			case EdemEvtMxGenMsgCodes.ImplantRunning:
				confirmedStopTime = 0u;
				break;
			}
		}

		public void OutgoingModeChangeCmd(EDemCmdSetSamplingmode ngSetImplantMode)
		{
			// Waits 36 seconds when the command names a specific implant (nonzero id) and 10
			// seconds otherwise.
			awaitingCommsUntil = DateTime.UtcNow.AddSeconds((ngSetImplantMode.ImplantId != 0uL) ? 36.0 : 10.0);
		}

		public uint InitSignalProcessor(DataQueue zalsavioDataQueue, EventHandler<EepromEventArgs> ipEeprom, EventHandler<IdEventArgs> ipId, EventHandler<PhysioTelErrorEventArgs> ipError, DateTime expectedStartTime)
		{
			lock (signalProcessorLock)
			{
				// Any running processor is disposed before it is replaced, so two never run for
				// one implant.
				StopSignalProcessor();
				signalProcessor = new SignalProcessor();
				uint initResult = signalProcessor.Init(implant, zalsavioDataQueue, isDiscovery: false, expectedStartTime, ipEeprom, ipId, ipError);
				// A nonzero Init result is passed back to the caller unchanged; 0 means success.
				if (initResult != 0)
				{
					return initResult;
				}
			}
			return 0u;
		}

		public void StopSignalProcessorAt(DateTime stopTime)
		{
			lock (signalProcessorLock)
			{
				if (signalProcessor == null)
				{
					return;
				}
				SystemLogger.Instance.LogInfo("Stopping Signal Processor for Implant serial {0} at time {1}", (Implant == null) ? "-1" : Implant.DisplayName, stopTime);
				// StopAt leaves the processor assigned, unlike StopSignalProcessor, which disposes
				// it and clears the field.
				signalProcessor.StopAt(stopTime);
			}
		}

		public void StopSignalProcessor()
		{
			lock (signalProcessorLock)
			{
				if (signalProcessor == null)
				{
					return;
				}
				signalProcessor.Dispose();
				signalProcessor = null;
				SystemLogger.Instance.LogTrace("Stopped Signal Processor for Implant serial ");
			}
		}

		public int ProcessDataMessage(EDemImplantDataPacket dataMsg)
		{
			int result;
			lock (signalProcessorLock)
			{
				if (signalProcessor == null)
				{
					// With no processor, the packet is dropped and 0 is returned.
					return 0;
				}
				result = signalProcessor.PutPacket(dataMsg);
				// The last timestamp and sub-second index are recorded only for packets that were
				// handed to a processor.
				LastPacketTimestamp = dataMsg.Time;
				LastPacketIndex = dataMsg.TimeSubSec;
				return result;
			}
		}
	}
}
