/*
 * Turns a configured implant into pipeline settings and hands implant packets to an
 * EDemPacketProcessor built from them. Init must run first. It fills PipeArgs from the config and
 * from the product definition for the implant's model, either as a discovery pipe with no channels
 * or with one ChanArgs per enabled, valid and non-ignored channel. It then validates the settings
 * and creates the packet source. PutPacket, StopAt and Done act on that source, and Stop sets the
 * shared abort event. Dispose stops, waits briefly, then releases the source, the channel waves
 * and the event handlers, and its body runs once.
 */
using System;
using System.Threading;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    public class SignalProcessor : IDisposable
    {
        public const uint ErrInvalidId = 0x457;
        public const uint ErrInvalidConfig = 0x457;
        /// <summary>
        /// This order is given to each channel whose product definition has a positive cutoff. With
        /// Differential false, Filter.ComputeFilterOrder keeps it at 30, so such a channel lags 15
        /// packets by Filter.ComputeFilterLag.
        /// </summary>
        public const byte FilterOrder = 30;
        /// <summary>
        /// Written as the encoded ID of a discovery pipe instead of a serial.
        /// </summary>
        public const uint HdImplantDiscoveryId = 0xFFFFFFE1;

        private bool _disposed;
        /// <summary>
        /// Null until Init sees a non-zero serial, and null again after Dispose; StopAt and Dispose
        /// read it.
        /// </summary>
        private PipeArgs _pipeArgs;
        /// <summary>
        /// Created only at the end of a successful Init; each method that uses it checks it for
        /// null first.
        /// </summary>
        private EDemPacketProcessor _pktSource;
        /// <summary>
        /// Serializes Dispose, so with the _disposed check two callers cannot both release the same
        /// objects.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// Created unsignaled; Stop sets it and Init resets it.
        /// </summary>
        private readonly ManualResetEvent _seppAbort = new ManualResetEvent(false);

        /// <summary>
        /// CTOR
        /// </summary>
        public SignalProcessor()
        {
            SystemLogger.Instance.LogTrace("Create SignalProcessor");
        }

        /// <summary>
        /// Initialize for processing implant packets.
        /// </summary>
        /// <param name="implant">Config implant to process packets from</param>
        /// <param name="zalsavioDataQueue">Queue that receives the processed data</param>
        /// <param name="isDiscovery">True to process discovery packets</param>
        /// <param name="earliestStartTime">Earliest start time of the processing</param>
        /// <param name="eepromHandler">EEPROM event handler</param>
        /// <param name="idHandler">ID event handler</param>
        /// <param name="errorHandler">Error event handler</param>
        /// <returns>Error code</returns>
        public uint Init(ConfigImplant implant, DataQueue zalsavioDataQueue, bool isDiscovery, DateTime earliestStartTime, EventHandler<EepromEventArgs> eepromHandler, EventHandler<IdEventArgs> idHandler, EventHandler<PhysioTelErrorEventArgs> errorHandler)
        {
            // Returned unchanged when the serial is zero, so a zero serial counts as an invalid
            // configuration.
            uint iRes = ErrInvalidConfig;

            if (null == implant)
                return ErrInvalidConfig;

            SystemLogger.Instance.LogTrace("Init {0} {1}", implant.Serial, isDiscovery ? "discovery" : "");

            if (0 != implant.Serial)
            {
                _pipeArgs = new PipeArgs
                {
                    DoneEventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset),
                    PanicEventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset),
                };

                // Get the constants for this model.
                ImplantInfo imptInfo = EDemProductDefinitionResource.Resource.FindImplantInfo(implant.Model);

                ulong impId;
                
                // Discovery builds no channels and takes the fixed discovery ID; the channel
                // config is not read.
                if (isDiscovery)
                {
                    // PipeGauge params
                    _pipeArgs.NumChanArgs = 0;
                    _pipeArgs.EncodedID = HdImplantDiscoveryId; // implant source for discovery
                }
                else
                {
                    // #of channels sanity check.
                    if (implant.Channels.Count > 255)
                    {
                        // More than 255 channels is rejected before any channel array is built.
                        return ErrInvalidConfig;
                    }
                
                    // PipeGauge params
                    _pipeArgs.NumChanArgs = 0;
                    _pipeArgs.NominalPulseSec = imptInfo.NominalPulse * 1e-6f;      // Temporary
                    // Sized for every configured channel, but NumChanArgs counts only the kept
                    // ones. For example, 4 channels with 1 disabled give NumChanArgs 3 and a null
                    // last slot, which Dispose skips.
                    _pipeArgs.ChanArgs = new ChanArgs[implant.Channels.Count];

                    foreach (ConfigChannel chan in implant.Channels)
                    {
                        ConfigChannel captChan = chan;

                        // Disabled channels take no slot and are not validated.
                        if (!captChan.EnableChannel)
                        {
                            continue;
                        }
                        
                        // Each of the three checks below ends Init with ErrInvalidConfig, leaving
                        // _pipeArgs partly built and no packet source.
                        EDemSignalTypeInfo signalType = EDemProductDefinitionResource.Resource.GetSignalTypeByTypeId(captChan.SigTypeId);
                        if (null == signalType)
                        {
                            SystemLogger.Instance.LogError("Invalid signal type {0}", captChan.SigTypeId);
                            return ErrInvalidConfig;
                        }

                        UnitConvertBase converter = UnitConvert.GetConverter(signalType.XtcUnitType);
                        if (null == converter)
                        {
                            SystemLogger.Instance.LogError("No converter for implant:{0} channel:{1}", implant.Name, captChan.ChannelIndex);
                            return ErrInvalidConfig;
                        }
                        UnitConversionError valErr = converter.ValidateCalibrations(captChan.Calibrations);
                        if (valErr != UnitConversionError.Success)
                        {
                            SystemLogger.Instance.LogError("XTC conversion cal array invalid implant:{0} channel:{1}", implant.Name, captChan.ChannelIndex);
                            return ErrInvalidConfig;
                        }

                        EDemChannelInfo prodDef = imptInfo.GetChannelByIndex(captChan.ChannelIndex);

                        // Channels whose mean disposition is Ignore are logged and dropped only
                        // after passing validation.
                        if ((int)DispositionEnum.Ignore == (int)prodDef.MeanDisposition)
                        {
                            SystemLogger.Instance.LogError("Skip ignored channel {0}", prodDef.Description);
                            continue;
                        }

                        // PipeGauge params
                        _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs] = new ChanArgs
                        {
                            SamplingRate = (UInt16)captChan.SampRateUser // in Sps??
                        };
                        // Copies every calibration value; UnitConvertVariable must hold at least
                        // Calibrations.Length entries, or Array.Copy throws.
                        Array.Copy(captChan.Calibrations, _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].UnitConvertVariable, captChan.Calibrations.Length);
                        _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].PacketIndex = (int)captChan.ChannelIndex;
                        _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].UnitType = signalType.XtcUnitType;

                        // Without a positive cutoff, the channel's FilterOrder and FilterCutoff
                        // keep the values ChanArgs starts with.
                        if (prodDef.FilterCutoff > 0)
                        {
                            _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].FilterCutoff = prodDef.FilterCutoff;
                            _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].FilterOrder = FilterOrder;
                        }
                        _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].MeanDisposition = prodDef.MeanDisposition;
                        _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].FilterShift = prodDef.FilterShift;
                        _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].Differential = false;
                        _pipeArgs.ChanArgs[_pipeArgs.NumChanArgs].DataIndex = _pipeArgs.GetDataIndex(prodDef.ChannelType, imptInfo.DataPulses);
                        // Advancing only here keeps the kept channels packed at the front of
                        // ChanArgs.
                        _pipeArgs.NumChanArgs++;
                    }

                    // This parameter check covers the channel set before the general settings are
                    // written; it runs again after them, below.
                    _pipeArgs.PipGauge();
                }
                // Set general settings 
                _pipeArgs.MaxLatencyMsec = 375;                             // Maximum wait in milliseconds for an implant packet or seppuku
                _pipeArgs.NomLatencyMsec = 100;                             // Nominal latency for seppuku polling

                _pipeArgs.MeanSec = imptInfo.MeanTimeSeconds;        // in Sps??
                _pipeArgs.PeriodBased = imptInfo.PeriodBase;
                _pipeArgs.PrependSync = SyncDecodeEnum.Implant == imptInfo.SyncDecode;  // True to have the SPP generate codes from sync
                // The model value is divided by one million, so a MaxSync of 2500 becomes 0.0025.
                _pipeArgs.MaxSync = imptInfo.MaxSync / 1.0e6f;              // convert to sec
                // MaxPulse is divided by 1000, so 40 becomes 0.04.
                _pipeArgs.MaxPulseSec = imptInfo.MaxPulse / 1000.0f;        // in msec??
                _pipeArgs.NumOfMulti = (byte)imptInfo.DataPulses;           // always 4??
                _pipeArgs.LongSync = imptInfo.LongSync;                     // Is a long sync sequence first? // Temporary
                _pipeArgs.ShortSync = imptInfo.ShortSync;                   // Is a short sync sequence second?

                _pipeArgs.SegmentLength = 1;                                // Temporary

                _pipeArgs.MaxPulseWidthPeriodSec = 0.0625f; // ONLY BAL3880 SUPPORTS THIS
                _pipeArgs.MinBatteryVolts = imptInfo.MinBatteryVoltage;
                _pipeArgs.IncludePulseTime = !(imptInfo.MagnitudePrevious); // i.e. BAL4674, BAL6998
                _pipeArgs.OnTimeAlarmDays = imptInfo.BatteryWarrantyDays;   // how many days of warranty expiration battery alert
                _pipeArgs.DumpID = implant.Serial;
                
                // A positive short sync enables EEPROM and ID decoding and, outside discovery,
                // replaces the encoded id with the implant serial.
                if (_pipeArgs.ShortSync > 0.0f)
                {
                    // Only hawaii B model implants will support EEPROM/ID
                    _pipeArgs.EepromEventHandler += eepromHandler;
                    // Both handlers are attached only with a positive short sync, while the error
                    // handler below is attached in every case.
                    _pipeArgs.IdEventHandler += idHandler;
                    if (!isDiscovery)
                        _pipeArgs.EncodedID = implant.Serial;
                    SystemLogger.Instance.LogTrace("Time Encoded {0}", _pipeArgs.EncodedID);
                }
                // Attach error event handler
                _pipeArgs.ErrorEventHandler += errorHandler;

                // HD specific data calibration structures used for HD class
                if (imptInfo.HdCalibrationMap.Count > 0)
                {
                    // Seeds an EEPROM image from the model and serial. Each map entry writes one
                    // array slot, so several entries with the same DataIndex fill different
                    // positions of one channel, while that channel's scalar fields keep the last
                    // entry's values.
                    _pipeArgs.EEPROM = new HotRodEEPROM
                    {
                        ModelNumber = implant.Model,
                        SerialNumber = implant.Serial,
                    };

                    foreach (HdCalibrationMapInfo calMap in imptInfo.HdCalibrationMap)
                    {
                        uint dataIndex = calMap.DataIndex;
                        uint arrayIndex = calMap.XtcConvArrayIndex;
                        _pipeArgs.EEPROM.Channels[dataIndex].UnitType = calMap.DefaultUnitType;
                        _pipeArgs.EEPROM.Channels[dataIndex].SampleOffset = calMap.SampleOffset;
                        _pipeArgs.EEPROM.Channels[dataIndex].DataIndex = calMap.DataIndex;
                        _pipeArgs.EEPROM.Channels[dataIndex].ChannelIndex = calMap.ChannelIndex;
                        _pipeArgs.EEPROM.Channels[dataIndex].FieldLength[arrayIndex] = calMap.Length;
                        _pipeArgs.EEPROM.Channels[dataIndex].FieldOffset[arrayIndex] = calMap.BufferOffset;
                        _pipeArgs.EEPROM.Channels[dataIndex].UnitConvertVariable[arrayIndex] = calMap.RefValue;
                        _pipeArgs.EEPROM.Channels[dataIndex].CalOffset[arrayIndex] = calMap.Offset;
                        _pipeArgs.EEPROM.Channels[dataIndex].CalScale[arrayIndex] = calMap.Scale;
                    }
                }

                // Rechecks once all general settings and the EEPROM are in place.
                _pipeArgs.PipGauge();   // PipeGauge param check
                // Set after the parameter check and before Validate, whose non-zero result is
                // returned as the error code with no packet source created.
                _pipeArgs.EarliestStartTime = earliestStartTime;
                iRes = (uint)_pipeArgs.Validate();   // PipeGauge param check
                if (0 != iRes)
                    return iRes;

                // StartPipeline
                impId = implant.AggregateImplantId;

                // Bit 0 of DumpFlags turns on a settings dump.
                if (0 != (_pipeArgs.DumpFlags & 1))
                    _pipeArgs.DumpSettings();

                // enable episode here
                _seppAbort.Reset();

                // The source gets the aggregate ID rather than the serial, along with the finished
                // settings and the output queue.
                _pktSource = new EDemPacketProcessor(impId, _pipeArgs, zalsavioDataQueue);

                iRes = 0;
            }
            return iRes;
        }

        /// <summary>
        /// Send a packet to the packet processor.
        /// </summary>
        /// <param name="packet">Implant packet</param>
        /// <returns>Zero on success, otherwise error.</returns>
        public int PutPacket(EDemImplantDataPacket packet)
        {
            if (null == _pktSource)
            {
                SystemLogger.Instance.LogWarning("PutPacket with null packet source.  Call init properly.");
                // Without Init the packet is dropped and 0, the success value, is returned, so the
                // caller sees no error.
                return 0;
            }
            return _pktSource.PutPacket(packet);
        }

        /// <summary>
        /// Stop processor at intentional shutoff as soon as possible.
        /// </summary>
        public void Stop()
        {
            // WaitOne(0) polls without blocking, so a repeated Stop returns here until Init resets
            // the event.
            if (_seppAbort.WaitOne(0))
                return;                 

            _seppAbort.Set();
            SystemLogger.Instance.LogTrace("Source Stop");

            // The event is set even when no source exists, so Init still has to reset it.
            if (null == _pktSource)
            {
                SystemLogger.Instance.LogTrace("Stop with null packet source.  Call init properly.");
                return;
            }

            _pktSource.Stop();
        }

        /// <summary>
        /// Tells source when to stop to let other implants catch up.
        /// </summary>
        /// <param name="stopTime"></param>
        public void StopAt(DateTime stopTime)
        {
            // Needs _pipeArgs from Init. Before an Init with a non-zero serial, or after Dispose,
            // the field is null and this throws NullReferenceException.
            _pipeArgs.StopTime = stopTime;
        }

        /// <summary>
        /// Waits for done notification or timeout.
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <returns>True on done</returns>
        public bool Done(int timeout = 0)
        {
            // With no packet source there is nothing to wait for, so it reports done.
            bool isDone = true;
            if (null != _pktSource)
            {
                isDone = _pktSource.Done(timeout);
            }

            EVRALIX.Common.Logging.SystemLogger.Instance.LogTrace("Done({0}) {1}", timeout, isDone ? "yes" : "no");
            return isDone;
        }

        /// <summary>
        /// Prepare for shutdown and release implant source.
        /// </summary>
        public void Dispose()
        {
            lock (_lockObj)
            {
                // Later calls return at once.
                if (_disposed)
                    return;

                // Stop in case not stopped already
                Stop();

                // Waits up to 200 ms after stopping; a source that is still running is only
                // logged, and is disposed anyway.
                if (!Done(200))
                {
                    EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Reader not done at disposal");
                }

                // Clearing it makes PutPacket and Done treat the processor as uninitialized
                // afterwards.
                if (null != _pktSource)
                {
                    _pktSource.Dispose();
                    _pktSource = null;
                }

                if (null != _seppAbort)
                    _seppAbort.Dispose();

                if (null != _pipeArgs && null != _pipeArgs.ChanArgs)
                {
                    foreach (var chanArg in _pipeArgs.ChanArgs)
                    {
                        if (chanArg == null) continue;
                        // Each kept channel's wave is disposed and its reference cleared.
                        if (chanArg.CircWave != null) chanArg.CircWave.Dispose();
                        chanArg.CircWave = null;
                    }
                }

                // Drops the handlers attached in Init before the settings are released.
                if (null != _pipeArgs) _pipeArgs.UnsubscribeAll();
                _pipeArgs = null;

                // Set last and inside the lock, so an exception earlier in the body leaves it
                // false.
                _disposed = true;
            }
        }
    }
}
