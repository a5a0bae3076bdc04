using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using EVRALIX.Common;
using EVRALIX.ZalsavioEngine;
using EVRALIX.Common.Zalsavio;

namespace Acquisition
{
	/// <summary>
	/// This class will sample ZALSAVIO data and send any available Packets
	/// to Registered consumers.
	/// </summary>
	internal class ZalsavioSampler : IDisposable
	{
		private static readonly ILog         log   = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly        AutoResetEvent   stopEvent = new AutoResetEvent(false);
		private readonly        ManualResetEvent stoppedEvent = new ManualResetEvent(false);
		private readonly        ManualResetEvent startedEvent        = new ManualResetEvent(false);
		internal static readonly PacketRejectionLogger     rejections    = new PacketRejectionLogger();
		private readonly        PacketBuffer         packetBuffer               = null;
		private readonly        HashSet<Tuple<Guid, Int64>> reportedDataSources = new HashSet<Tuple<Guid, Int64>>();
		private readonly        object           syncRoot           = new Object();
		/// <summary>
		/// Copied once in the constructor, so configuration changes made later are not seen by this
		/// sampler.
		/// </summary>
		private readonly        Dictionary<Guid, IList<ZalsavioDataSource>> configuredDataSources   = null; // [zalsavio_id:{datasource}]
		private                 int              dumpLevel                              = 0;
		private readonly        PacketQueue          packetQueue                 = null;

		/// <summary>
		/// Static, so a second sampler overwrites this reference, and Stop or Dispose on the first
		/// then acts on the newer thread.
		/// </summary>
		private static    Thread    workerThread = null;
		private           Boolean   isSampling       = false;

		public PacketQueue Dispatcher => packetQueue;

		/// <summary>
		/// Returns whether the worker is currently sampling, or should be.
		/// </summary>
		public Boolean IsSampling
		{
			get { return isSampling; }
			private set { isSampling = value; }
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		///  <exception cref="Exception">If the Worker thread fails to start before the constructor times out.</exception>
		public ZalsavioSampler()
		{
			packetBuffer = new PacketBuffer();

			configuredDataSources = new Dictionary<Guid, IList<ZalsavioDataSource>>();
			foreach (var kvp in ZalsavioEngine.ConfigurationInstance.GetAllConfiguredDataSources())
			{
				configuredDataSources.Add(kvp.Key, kvp.Value);
			}

			packetQueue = new PacketQueue();

			workerThread = new Thread(WorkerLoop);
			workerThread.Start();

			// The worker sets startedEvent as its first steps, so a one second wait covers thread
			// start-up only, not unit polling.
			if (false == startedEvent.WaitOne(1000))
			{
				throw new Exception("Failed to start ZALSAVIO worker thread.");
			}
		}

		/// <summary>
		/// Signal the worker thread to stop, and wait up to 1 second for it to respond.
		/// </summary>
		public void Stop()
		{
			log.Debug("Sending stop request.");
			stopEvent.Set();

			// Waits for the worker to leave its loop; the loop wakes at least every 100 ms, so one
			// second is normally ample.
			if (false == stoppedEvent.WaitOne(1000))
			{
				log.Warn("Graceful thread termination failed. Aborting thread");
				workerThread.Abort();
			}

			// Cleared after the worker has stopped or been aborted, so no packet is added after
			// the clear.
			packetQueue.Clear();
		}

		/// <summary>
		/// Thread function - essentually just the main loop.
		/// </summary>
		private void WorkerLoop()
		{
			IsSampling = true;

			startedEvent.Set();// Inform calling thread that we have started successfully.
			stoppedEvent.Reset();
			packetQueue.Clear();

			ZalsavioUnitRegistry.Instance.DrainAllQueues();

			Thread.CurrentThread.Name = "CommunicationThread";

			log.Info(Messages.ProgramWorkerStarted);

			// The unit count is read once; units registered after start are never polled until a
			// new sampler is built.
			int nUnitsToPollCount = ZalsavioUnitRegistry.Instance.Count;
			// One extra slot holds stopEvent at the end, so index nUnitsToPollCount means stop and
			// lower indexes map to units.
			WaitHandle[] aWaitHandles = new WaitHandle[nUnitsToPollCount + 1];

			for (int i = 0; i < nUnitsToPollCount; i++)
			{
				ZalsavioUnit oZalsavioUnit = ZalsavioUnitRegistry.Instance.GetUnitAt(i);
				aWaitHandles[i] = oZalsavioUnit.DataEvent;
			}

			// When signalled from a unit, read 1 packet from it, then
			// send all the buffered packets along to the Subscribed clients.
			aWaitHandles[nUnitsToPollCount] = stopEvent;

			var bDebugDumpZalsavioPackets = DacssConfigurationManager.GetDumpZalsavioData(out int nDebugDumpZalsavioPackets);
			dumpLevel = bDebugDumpZalsavioPackets ? nDebugDumpZalsavioPackets : 0;
			log.DebugFormat(CultureInfo.InvariantCulture, "(Debug) ZALSAVIO Dump Data: {0}", dumpLevel);

			reportedDataSources.Clear();

			try
			{
				while (true)
				{
					// WaitAny returns the lowest signalled index, so a busy unit at a low index is
					// served before later units and before stop.
					var nWhichMarked = WaitHandle.WaitAny(aWaitHandles, 100, false);

					if (nWhichMarked >= 0 && nWhichMarked < nUnitsToPollCount)
					{
						ReadUnit(nWhichMarked);
					}
					else if (WaitHandle.WaitTimeout == nWhichMarked)
					{
						/* 100ms have elapsed without receiving data. */
					}
					else if (nUnitsToPollCount == nWhichMarked)
					{
						// Stop event signalled.
						log.Debug("Stop event received, worker thread ending.");
						break;
					}

					// Runs after every wake, timeouts included, so buffered packets reach the
					// queue at least every 100 ms.
					foreach (var item in packetBuffer.Drain())
					{
						packetQueue.Add(item);
					}
				}

				IsSampling = false;

				try
				{
					// Dispose may already have closed the events, which is why
					// ObjectDisposedException is caught here.
					stoppedEvent.Set();   // Inform calling thread that we have stopped.
					startedEvent.Reset();
				}
				catch (ObjectDisposedException)
				{
					log.Debug("Worker shutdown complete.");
				}
			}
			catch (Exception ex)
			{
				log.FatalFormat("FATAL ERROR in ZalsavioEngine. A system restart may be required. :: {0}", ex);
			}
		}

		/// <summary>
		/// Reads one packet from the signalled unit, logs it if dumping is on, validates it and
		/// buffers it; failed reads and rejected packets are dropped.
		/// </summary>
		private void ReadUnit(Int32 unitIndex)
		{
			// Lookup the unit from the index.
			// Get the packet of data from the ZalsavioUnit.
			// Wrap it in a packet with any extra info we need and buffer it for the registered (Subscribed) clients.

			ZalsavioUnit oUnitPolled;
			try
			{
				oUnitPolled = ZalsavioUnitRegistry.Instance.GetUnitAt(unitIndex);

				if (null == oUnitPolled)
				{
					log.ErrorFormat(CultureInfo.InvariantCulture, Messages.ZalsavioLookupError, unitIndex);
					return;
				}
			}
			catch (ArgumentOutOfRangeException aoorEx)
			{
				log.Error(string.Format(CultureInfo.InvariantCulture, Messages.ZalsavioLookupError, unitIndex), aoorEx);
				return;
			}

			DataPacket oPacket = null;
			try
			{
				// A read that throws leaves oPacket null, so the packet is skipped below after the
				// error is logged.
				oUnitPolled.ReadDataPacket(out oPacket);
			}
			catch (ZalsavioEngineException qEx)
			{
				log.Error(qEx);
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}

			if (null == oPacket) { return; }

			// Level 1 logs channel ids on one line; level 2 logs every sample, one line per
			// channel; other levels add nothing.
			if (0 < dumpLevel)
			{
				string sLogMessage = string.Format(CultureInfo.InvariantCulture, "Data Received : ZalsavioName={0} Timestamp={1:ddMMM yyyy hh:mm:ss} DataSourceId={2}", oUnitPolled.ZalsavioName, oPacket.Timestamp.ToString("o", CultureInfo.InvariantCulture), oPacket.DataSourceId);

				var oStringBuilder = new StringBuilder(sLogMessage, 512);

				switch (dumpLevel)
				{
					case 1:
						foreach (var item in oPacket.ChannelPackets)
						{
							oStringBuilder.AppendFormat(CultureInfo.InvariantCulture, " | Channel {0}", item.ChannelId);
						}
						log.Debug(oStringBuilder.ToString());
						break;
					case 2:
						foreach (var item in oPacket.ChannelPackets)
						{
							oStringBuilder.Clear();
							oStringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0} | Channel {1}: ", sLogMessage, item.ChannelId);
							foreach (float fData in item.ChannelData)
							{
								oStringBuilder.AppendFormat(CultureInfo.InvariantCulture, " | {0}", fData);
							}
							log.Debug(oStringBuilder.ToString());
						}
						break;
				}
			}

			// Wrap it up and validate it.
			ZalsavioSourcePacket oZalsavioSourcePacket;
			try
			{
				lock (syncRoot)
				{
					oZalsavioSourcePacket = new ZalsavioSourcePacket(oUnitPolled.ZalsavioId, oPacket);

					if (false == ValidatePacket(oZalsavioSourcePacket))
					{
						return;
					}
				}
			}
			catch (ArgumentOutOfRangeException aoorEx)
			{
				log.Error("FATAL: Failed to validate packet.", aoorEx);
				return;
			}

			// Only the first valid packet per unit and data source id raises the event; the set is cleared
			// each time the worker starts.
			if (reportedDataSources.Add(new Tuple<Guid, Int64>(oZalsavioSourcePacket.ZalsavioId, oZalsavioSourcePacket.DataSourceIndex)))
			{
				oUnitPolled.RaiseFirstPacketReceived(oZalsavioSourcePacket.DataSourceIndex);
			}

			packetBuffer.Insert(oZalsavioSourcePacket);
		}

		private Boolean ValidatePacket(ZalsavioSourcePacket sourcePacket)
		{
			if (null == sourcePacket)
			{
				return false;
			}

			if (null == sourcePacket.ZalsavioDataPacket || null == sourcePacket.ZalsavioDataPacket.ChannelPackets)
			{
				rejections.LogRejection(EVRALIX.ZalsavioEngine.Enums.PacketRejectionType.NullsInPacket,
				                    sourcePacket.ZalsavioId, sourcePacket.ZalsavioDataPacket != null ? sourcePacket.DataSourceIndex : -1, sourcePacket.ZalsavioDataPacket != null ? sourcePacket.ZalsavioDataPacket.Timestamp : DateTime.UtcNow, null);

				return false;
			}

			if (!ValidateChannels(sourcePacket))
			{
				return false;
			}

			return true;
		}

		private Boolean ValidateChannels(ZalsavioSourcePacket sourcePacket)
		{
			// Check all channels are found on the datasource
			// Timestamp

			var oDataSource = configuredDataSources[sourcePacket.ZalsavioId].FirstOrDefault(dataSource => dataSource.Id == sourcePacket.DataSourceIndex);

			if (null == oDataSource)
			{
				rejections.LogRejection(EVRALIX.ZalsavioEngine.Enums.PacketRejectionType.NoConfiguredDataSource,
				                    sourcePacket.ZalsavioId, sourcePacket.DataSourceIndex, sourcePacket.ZalsavioDataPacket.Timestamp, null);
				return false;
			}

			// Counts may differ legitimately because the 1 Hz channel appears only at the top of
			// each second.
			if (oDataSource.Channels.Count != sourcePacket.ZalsavioDataPacket.ChannelPackets.Count)
			{
				// Every enabled channel must be in the packet, except the 1 Hz channel away from the top of the second.
				var oDisabledChannels = oDataSource.Channels.Where(channel => channel.Enabled);

				foreach (var item in oDisabledChannels)
				{
					if (false == sourcePacket.ZalsavioDataPacket.ChannelPackets.Any(channelPacket => channelPacket.ChannelId == item.ChannelNumber))
					{
						// A missing channel is excused only when it is the 1 Hz channel,
						// 10,000,000 ticks per sample, and the timestamp is not on a whole second.
						if (sourcePacket.ZalsavioDataPacket.Timestamp.Millisecond == 0 || item.TicksPerSample != TimeSpan.TicksPerSecond) // tickspersample != 1 second(10000000) means this is not the tos channel.
						{
							rejections.LogRejection(EVRALIX.ZalsavioEngine.Enums.PacketRejectionType.MissingSubjectChannel, sourcePacket.ZalsavioId, sourcePacket.DataSourceIndex, sourcePacket.ZalsavioDataPacket.Timestamp, null);

							return false;
						}
					}
				}
			}

			foreach (var item in sourcePacket.ZalsavioDataPacket.ChannelPackets)
			{
				var oChannel = oDataSource.Channels.FirstOrDefault(channel => channel.ChannelNumber == item.ChannelId);

				if (null == oChannel)
				{
					rejections.LogRejection(EVRALIX.ZalsavioEngine.Enums.PacketRejectionType.NoMatchingSubjectChannel, sourcePacket.ZalsavioId, sourcePacket.DataSourceIndex, sourcePacket.ZalsavioDataPacket.Timestamp, null);
					return false;
				}

				// Sample Rate - 10MHz (default Windows file ticks per second) divided by ticks per sample.
				var lTicksPerSample = TimeSpan.TicksPerSecond / (oDataSource.Channels.First(channel => channel.ChannelNumber == item.ChannelId).TicksPerSample);

				// Rates of 1 Hz or lower must carry exactly one sample stamped on a whole second.
				if (1 >= lTicksPerSample)
				{
					if (1 != item.ChannelData.Length)
					{
						var sMessage = String.Format(Messages.SampleRateMismatch1HzChnlMsg, item.ChannelId, lTicksPerSample, item.ChannelData.Length);
						rejections.LogRejection(EVRALIX.ZalsavioEngine.Enums.PacketRejectionType.SampleRateMismatch, sourcePacket.ZalsavioId, sourcePacket.DataSourceIndex, sourcePacket.ZalsavioDataPacket.Timestamp, sMessage);
						return false;
					}
					else if (0 != sourcePacket.ZalsavioDataPacket.Timestamp.Millisecond) // 1 Hz Sample Rate is top-aligned.
					{
						var sMessage = String.Format(Messages.TopOfSecondMsg, item.ChannelId);
						rejections.LogRejection(EVRALIX.ZalsavioEngine.Enums.PacketRejectionType.OneHzNotAlignedTos, sourcePacket.ZalsavioId, sourcePacket.DataSourceIndex, sourcePacket.ZalsavioDataPacket.Timestamp, sMessage);
						return false;
					}
				}
				else if (item.ChannelData.Length * 10 != lTicksPerSample)
				{
					var sMessage = String.Format(Messages.SampleRateMismatchNon1HzChnlMsg, item.ChannelId, lTicksPerSample, item.ChannelData.Length);
					rejections.LogRejection(EVRALIX.ZalsavioEngine.Enums.PacketRejectionType.SampleRateMismatch, sourcePacket.ZalsavioId, sourcePacket.DataSourceIndex, sourcePacket.ZalsavioDataPacket.Timestamp, sMessage);
					return false;
				}
			} //For each channel packet

			return true;
		}

		/// <summary>
		/// IDisposable.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
		public void Dispose()
		{
			if (null != stopEvent)   {  stopEvent.Close();  }
			if (null != startedEvent)     {  startedEvent.Close();    }
			if (null != stoppedEvent)  {  stoppedEvent.Close(); }
			
			if (null != packetQueue) { packetQueue.Dispose(); }

			// Dispose does not stop the worker; call Stop first or this warning is logged.
			if (null != workerThread)
			{
				if (System.Threading.ThreadState.Stopped != workerThread.ThreadState)
				{
					log.WarnFormat(CultureInfo.InvariantCulture, "Sampling thread failed to shutdown cleanly! Current State:{0}", workerThread.ThreadState);
				}
			}
		}
	}
}
