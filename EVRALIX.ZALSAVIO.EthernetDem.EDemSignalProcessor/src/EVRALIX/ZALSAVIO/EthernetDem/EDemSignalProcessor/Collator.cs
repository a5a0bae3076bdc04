using ClockSync;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using System;
using System.Threading;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Push Channel Packets into a circular channel wave
    /// Generate a data packet every 10 milliseconds
    /// </summary>
    public class Collator : IDisposable
    {
        #region Public Data Members

        /// <summary>
        /// Exposed for testing and stats
        /// </summary>
        public uint PacketsGenerated
        {
            get; private set;
        }

        #endregion

        #region Private Data Members

        private readonly EventWaitHandle cancelRecord; // Time to shutdown
        private readonly EventWaitHandle recordFinished; // Thread is finished
        private readonly ulong id;
        private readonly PipeArgs pipeArgs;

        readonly AddPacketDelegate addPacketDelegate;

        protected Thread CollatorThread;

        #endregion

        #region Constructor

        public Collator(ulong id, PipeArgs pipeArgs, AddPacketDelegate addPacketDelegate)
        {
            SystemLogger.Instance.LogTrace("ctor() id=0x{0:X16}", id);
            this.id = id;
            this.pipeArgs = pipeArgs;
            this.addPacketDelegate = addPacketDelegate;
            cancelRecord = new EventWaitHandle(false, EventResetMode.ManualReset);
            recordFinished = new EventWaitHandle(false, EventResetMode.ManualReset);
            CollatorThread = new Thread(CollatorThreadMethod) { Name = $"CollatorThreadMethod(id={id:X16})" };
            CollatorThread.Start();
        }

        #endregion

        #region Collator Thread Method

        private const int PanicWaitIndex = 0;
        private const int SignalIndex = 1;

        /// <summary>
        /// CollatorThread entry point
        /// </summary>
        public void CollatorThreadMethod()
        {
            bool cancel = false;
            bool done = false;
            bool addRawPacketsToDataPacket = true;

            // Set up packet data and collation objects
            DataPacket dataPacket = null;
            // Each per-channel array below is indexed by channel number, so all of them must keep
            // the length NumChanArgs.
            SampleReader[] channelCollationBuffers = new SampleReader[pipeArgs.NumChanArgs];
            int[] samplesPerChannelPerPacket = new int[pipeArgs.NumChanArgs];
            int[] channelIndices = new int[pipeArgs.NumChanArgs];
            bool[] fieldIsFinished = new bool[pipeArgs.NumChanArgs];
            bool[] fieldIsPanic = new bool[pipeArgs.NumChanArgs]; // Already finished/immutable.

            // Initialize thread waiting mechanism
            WaitHandle[] triggerWaitHandles = new WaitHandle[pipeArgs.NumChanArgs + 2];
            WaitHandle[] chanWaitHandles = new WaitHandle[pipeArgs.NumChanArgs];

            // Initialize index of the first channel semaphore
            // Channel WaitHandles (semaphores) start at index 2
            int channelWaitHandleIndex = 2;

            // Trigger handle layout: slot 0 is cancelRecord (set by Stop), slot 1 is the pipe's
            // panic handle, and slots 2 and up hold one handle per channel in channel order.
            SystemLogger.Instance.LogInfo("DataSourceAnalogInterpolator::CollatorThreadMethod() - id=0x{0:X16} - Collator thread running!", id);

            // Initialize WaitHandles
            triggerWaitHandles[0] = cancelRecord;
            triggerWaitHandles[1] = pipeArgs.PanicEventWaitHandle;

            // Set up processing channels and waithandles, Get from ChanArgs
            try
            {
                // The loop counter is a byte, so channels past 255 would wrap it and this loop
                // would never end.
                for (byte channel = 0; channel < pipeArgs.NumChanArgs; channel++)
                {
                    channelIndices[channel] = pipeArgs.ChanArgs[channel].PacketIndex;
                    // Samples per packet is the rate divided by 10, using integer division. For
                    // example, 1000 gives 100 and 25 gives 2. A rate of 5 gives 0, which is only
                    // accepted below when the rate is exactly 1.
                    samplesPerChannelPerPacket[channel] = pipeArgs.ChanArgs[channel].SamplingRate / 10; // 10ms packets, for example.
                    if (samplesPerChannelPerPacket[channel] == 0)
                    {
                        // Sampling rate is less than one sample per packet.
                        if (pipeArgs.ChanArgs[channel].SamplingRate != 1)
                        {
                            // Only a SamplingRate of 1 is supported here.
                            throw new Exception("samplesPerChannelPerPacket == 0 and SamplingRate is not 1. " + pipeArgs.ChanArgs[channel].SamplingRate);
                        }

                        // One sample per packet, read periodically.
                        samplesPerChannelPerPacket[channel] = 1;
                        // Rate-1 channels use the periodic reader with one sample per packet.
                        // addRawPacketsToDataPacket stays true only if every channel takes this
                        // path.
                        channelCollationBuffers[channel] = new PeriodicSampleReader(pipeArgs.ChanArgs[channel].CircWave, samplesPerChannelPerPacket[channel]);
                    }
                    else
                    {
                        // A single channel with a higher rate turns off resetting a packet that
                        // ended with no samples (see the allFinished branch).
                        addRawPacketsToDataPacket = false; // have to interpolate into single packets
                        channelCollationBuffers[channel] = new SampleReader(pipeArgs.ChanArgs[channel].CircWave, samplesPerChannelPerPacket[channel]);
                    }
                    fieldIsFinished[channel] = false;
                    fieldIsPanic[channel] = false;
                    // The returned error code is not checked. Only a null handle stops setup.
                    pipeArgs.ChanArgs[channel].CircWave.QueryWaitSem(out ManualResetEvent chanSignalWaitHandle);
                    // chanWaitHandles keeps the channel's real handle so it can be put back into
                    // the trigger array whenever a new packet starts.
                    chanWaitHandles[channel] = triggerWaitHandles[channelWaitHandleIndex] = chanSignalWaitHandle;
                    if (triggerWaitHandles[channelWaitHandleIndex] == null)
                    {
                        throw new Exception("callback was null!");
                    }

                    channelWaitHandleIndex++;
                }

                // The main loop.
                while (!done)
                {
                    // Create the new packet
                    if (dataPacket == null)
                    {
                        // Flags indicating fields that have no more data in the current timePacket work.
                        // waitHandles statement indicating signalling events of fields.

                        dataPacket = new DataPacket { DataSourceId = (long)this.id, Timestamp = DateTime.MinValue };
                        for (byte channel = 0; channel < pipeArgs.NumChanArgs; channel++)
                        {
                            // A new packet makes every channel collect again. Only the
                            // field-is-panic flags carry over between packets.
                            fieldIsFinished[channel] = false; // new packet, so rest this to false.

                            // Initialize channel packets with empty data array
                            dataPacket.ChannelPackets.Add(new ChannelPacket());
                            // Each channel's data array is sized once, to its samples per packet.
                            // A channel whose array is still empty at push time is removed from
                            // the packet.
                            dataPacket.ChannelPackets[channel].ChannelData = new float[samplesPerChannelPerPacket[channel]];
                            dataPacket.ChannelPackets[channel].ChannelId = channelIndices[channel];

                            // Start the BufferCollator storing data.
                            channelCollationBuffers[channel].BeginPacket(dataPacket.ChannelPackets[channel]);

                            // turn these back on!
                            triggerWaitHandles[channel + 2] = chanWaitHandles[channel];
                        }
                    }

                    // Check for cancel
                    if (!cancel)
                    {
                        // Wait on anything.
                        switch (WaitHandle.WaitAny(triggerWaitHandles))
                        {
                            // Index 0 is cancelRecord. The loop only stops here when there are no
                            // channels; otherwise it goes on so the current packet can be flushed
                            // before stopping.
                            case PanicWaitIndex:
                                cancel = true;

                                if (pipeArgs.NumChanArgs == 0) // This is an empty pipe, set cancel to done.
                                {
                                    done = true;
                                }
                                break;
                            // Index 1 is the pipe's panic handle, which stops the loop straight
                            // away after this pass.
                            case SignalIndex:
                                done = true;
                                break;
                        }
                    }

                    // Check Tx pipes
                    bool allFinished = true;
                    for (byte channel = 0; channel < pipeArgs.NumChanArgs; channel++)
                    {
                        if (fieldIsPanic[channel])
                        {
                            // This field is finished.  Set this is true.
                            fieldIsFinished[channel] = true;
                        }
                        else if (!fieldIsFinished[channel])
                        {
                            // TryFillBuffer returns true once this channel's share of the packet
                            // is complete.
                            fieldIsFinished[channel] = channelCollationBuffers[channel].TryFillBuffer();

                            // Don't wait on something is finished for that field
                            if (fieldIsFinished[channel])
                            {
                                // waitCollate is never set, so this takes the finished channel out
                                // of WaitAny until the next packet starts.
                                triggerWaitHandles[channel + 2] = waitCollate;
                            }
                        }

                        // If any of this fields are new, do not push packet yet.
                        if (!fieldIsFinished[channel])
                        {
                            allFinished = false;
                        }
                    }

                    // Do we have one from each?
                    if (allFinished)
                    {
                        bool didntWriteValue = true;
                        // The channels are walked from last to first so that RemoveAt does not
                        // shift channels that have not been visited yet.
                        for (int channel = pipeArgs.NumChanArgs - 1; channel >= 0; channel--)
                        {
                            if (channelCollationBuffers[channel].SamplesInBuffer > 0)
                            {
                                didntWriteValue = false;
                            }
                            channelCollationBuffers[channel].ClearPacket();

                            // Don't generate empty packets
                            if (dataPacket.ChannelPackets.Count == 0)
                            {
                                // Reaching an empty channel list is only allowed at channel 0 with
                                // a rate of 1. Any other case throws into the general handler,
                                // which raises the panic.
                                if (channel != 0 || pipeArgs.ChanArgs[channel].SamplingRate != 1)
                                {
                                    SystemLogger.Instance.LogError("All ChanArgs sampling rates should be 1 when forming an emptry packet.");
                                    throw new Exception("All ChanArgs sampling rates should be 1 when forming an emptry packet.");
                                }

                                // There are no channels so no more processing is needed
                                break;
                            }

                            // Remove Field if no data
                            if (dataPacket.ChannelPackets[channel].ChannelData.Length == 0)
                            {
                                dataPacket.ChannelPackets[channel].ChannelData = null;
                                // Once a channel is removed, ChannelPackets indices no longer
                                // match the channel numbers.
                                dataPacket.ChannelPackets.RemoveAt(channel);
                            }

                        }

                        // Only make a packet if there is samples in the packet.
                        if (!didntWriteValue)
                        {
                            // push a packet.  DSA starts off having a NaN in the data. Ignore those.
                            if (PacketsGenerated != 0
                                || !float.IsNaN(dataPacket.ChannelPackets[0].ChannelData[0])
                                || EVRALIX.Common.NaN.RCFromNaN(dataPacket.ChannelPackets[0].ChannelData[0]) != 5)
                            {
                                // Only write if the contents are right.
                                // The 1st packet is skipped when it only holds the initial NaN.
                                addPacketDelegate(dataPacket);
                            }

                            // The count also goes up for a skipped first packet, so only the very
                            // first one can be filtered.
                            PacketsGenerated++;

                            // A packet is done, create another.
                            dataPacket = null;

                            // Check for end of arrays
                            bool anyFinished = false;
                            for (byte channel = 0; channel < pipeArgs.NumChanArgs; channel++)
                            {
                                // The scan stops at the first faulted reader, so any later
                                // channels keep their earlier panic flags.
                                fieldIsPanic[channel] = channelCollationBuffers[channel].IsFaulted();
                                if (fieldIsPanic[channel])
                                {
                                    anyFinished = true;
                                    break;
                                }
                            }

                            // If one of the arrays is done, then that is the end.
                            if (anyFinished)
                            {
                                // Any faulted channel ends collation for the whole collator after
                                // this packet.
                                done = true;
                            }
                        }
                        else if (cancel)
                        {
                            // Stopping with nothing collected ends the loop at once.
                            done = true;
                        }
                        else
                        {
                            if (addRawPacketsToDataPacket == true)
                            {
                                // When every channel is rate 1, a packet with no samples is thrown
                                // away and rebuilt on the next pass. Otherwise the same packet
                                // keeps waiting for data.
                                dataPacket = null;
                            }
                            // When the periodic waitHandle event rolls into the fixed channel dataPacket buffer.
                            // Rest the pointers.
                            // else when addRawPacketsToDataPacket == false && didntWriteValue, this is the normal case and the Buffer sits and waits.
                        }
                    }
                    else if (cancel)
                    {
                        // Once a stop is requested, a packet that is still incomplete is not
                        // delivered.
                        done = true;
                    }
                }
            }
            catch (OutOfMemoryException oomEx)
            {
                SystemLogger.Instance.LogFatal("Error forming DataPackets for State({0}), exception: {1}", pipeArgs.DumpID, oomEx);
                PhysioTelErrorEventArgs e = new PhysioTelErrorEventArgs { ID = pipeArgs.DumpID, Error = PhysioTelError.OutOfMemory, Fatal = true };
                // The error event is raised before the panic handle is set, so handlers see the
                // out-of-memory report before the pipe shuts down.
                pipeArgs.OnErrorEvent(e);
                pipeArgs.PanicEventWaitHandle.Set();
            }
            catch (ThreadAbortException)
            {
                // Something in EVRALIX is causing an abort!
                SystemLogger.Instance.LogError("Collator: Thread abort caught, thread being re-started..");
                // ResetAbort lets the thread get to the finally block and set recordFinished, so
                // Done can return true after Dispose aborts the thread.
                Thread.ResetAbort();
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogFatal("Collator: {0}", e);
                pipeArgs.PanicEventWaitHandle.Set();
            }
            finally
            {
                SystemLogger.Instance.LogInfo("Collator: recordFinished.Set() id={0:X16}", id);
                // This is set on every exit path, which is what Done waits for.
                recordFinished.Set();
            }
            #endregion
        }

        /// <summary>
        /// Indicate that the Thread must stop.
        /// </summary>
        public void Stop()
        {
            SystemLogger.Instance.LogTrace("Stop() id={0:X16}", this.id);
            // This only asks the thread to stop. The thread finishes the pass it is on and may
            // flush a pending packet first.
            cancelRecord.Set();
        }

        /// <summary>
        /// Use as the replacment for CollatorThread.Join()
        /// </summary>
        /// <param name="timeout">Milliseconds</param>
        /// <returns>True if the CollatorThread has finished</returns>
        public bool Done(int timeout = Timeout.Infinite)
        {
            // A timeout of Timeout.Infinite blocks until the thread has signalled that it is
            // finished.
            bool isFinished = recordFinished.WaitOne(timeout);
            SystemLogger.Instance.LogTrace("Done() id={0:X16}, timeout={1} => {2}", this.id, timeout, isFinished ? "true" : "false");
            return isFinished;
        }

        /// <summary>
        /// Dispose the Collator object.
        /// </summary>
        public void Dispose()
        {
            Stop();

            // wait for 250ms for the thread to finish.
            if (!Done(250))
            {
                // We will need to do a Thread.Abort in stop to kill the thread cause it did not finish on its own.
                SystemLogger.Instance.LogError("Collator::Dispose() - Unable to close Collator id=0x{0:X16} - Sent Stop request", id);

                // The abort is caught inside the thread method, which still sets recordFinished
                // before Join returns.
                CollatorThread.Abort();
                CollatorThread.Join();
            }

            // These handles are disposed only after the thread has ended or been joined, because
            // the thread waits on them.
            cancelRecord.Dispose();
            recordFinished.Dispose();
            waitCollate.Dispose();
        }

        /// <summary>
        /// This handle is never set. It only stands in for finished channels so WaitAny ignores
        /// them.
        /// </summary>
        readonly EventWaitHandle waitCollate = new EventWaitHandle(false, EventResetMode.ManualReset);

        #region Other classes and stuff

        /// <summary>
        /// Define a function that takes a packet
        /// </summary>
        /// <param name="packet"></param>
        public delegate void AddPacketDelegate(DataPacket packet);

        #endregion
    }
}
