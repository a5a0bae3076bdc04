/*
 * Keeps a TCP session open to one ambient device, reconnecting about every ten seconds while it is
 * down, and turns the text it streams into readings, events and an EEPROM configuration record.
 * RunLoop owns the connection and calls the streaming loop directly, so a live session blocks
 * RunLoop until the streaming loop returns. Received bytes build up in sessionTag and are split
 * into carriage-return-delimited packets: 6-character gaps are readings, and 14-character gaps
 * belong to an EEPROM exchange. That exchange starts when Wake signals the stop event, and it runs
 * as a chain of four commands whose replies add to one running checksum. The _bConnectionLost
 * flag, set by ShowDisconnectionEvent, decides which event RunLoop posts on its next connect
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EApr;

namespace Discovery
{
    /// <summary>
    /// The base session supplies worker, link, runGate, sessionTag and the socket and send helpers
    /// that are used here.
    /// </summary>
    internal class AmbientConnection : ProbeSessionBase
    {
        /// <summary>
        /// Tags searched for in a 14-character packet; each one picks the next step in the
        /// four-message EEPROM exchange.
        /// </summary>
        private const string TotalData               = "1A=";
        private const string ChannelAData            = "1B=";
        private const string ChannelBData            = "1C=";
        private const string TwoSixteenBitChannels   = "1D=";

        private const int PerDayMSecs                = 6;
        /// <summary>
        /// Used only as the multiplier of ten in GetEepromUShort, which turns two nibble values
        /// into a two-digit number.
        /// </summary>
        private const int PerMonthMSecs              = 10;
        private const int LifetimeMSecs              = 6;
        private const int TxMSecs                    = 14;

        /// <summary>
        /// The same instance is returned by GetDevice and changed by UpdateIpAddress, so callers
        /// see the address used for the next connect attempt.
        /// </summary>
        private readonly AmbientDevice _myDevice;
        /// <summary>
        /// Set by Wake and reset by ThreadFunctionIsExiting. Despite its name, seeing it signalled
        /// starts an EEPROM request rather than ending the thread.
        /// </summary>
        private readonly AutoResetEvent _EventStopThread;
        /// <summary>
        /// Time of the last successful parse. The streaming loop measures its five-second data
        /// timeout from this value.
        /// </summary>
        private DateTime _aLastCommTime;


        /// <summary>
        /// True after any disconnection event. RunLoop then posts reconnect-successful or
        /// reconnect-failed events instead of a new connection-lost event.
        /// </summary>
        private bool _bConnectionLost;
        /// <summary>
        /// MinValue makes the first ten-second check pass, although firstTime already forces the
        /// first attempt.
        /// </summary>
        private DateTime _dtLastConnectAttempt;


        /// <summary>
        /// Holds the busy flag, start time and decoded fields of the one EEPROM exchange that may
        /// be in progress at a time.
        /// </summary>
        private readonly EepromState _myEepromReceiveConfigurationInfo;

        public AmbientConnection(AmbientDevice aDevice)
        {

            // Builds a private AmbientDevice from the argument instead of holding the caller's
            // reference.
            _myDevice = new AmbientDevice(aDevice);
            _EventStopThread = new AutoResetEvent(false);


            _aLastCommTime = DateTime.MinValue;

            _bConnectionLost = false;
            _dtLastConnectAttempt = DateTime.MinValue;

            _myEepromReceiveConfigurationInfo = new EepromState();
        }


        public long SourceId
        {
            get { return _myDevice.SourceId; }
        }


        /// <summary>
        /// Only the IP address is taken from newDevice. An open socket is left alone; the new
        /// address is used on RunLoop's next ConnectSocket call.
        /// </summary>
        public void UpdateIpAddress(AmbientDevice newDevice)
        {
            //make sure we're upgrading the right device
            if (newDevice.SourceId != _myDevice.SourceId)
                return;


            if (Equals(_myDevice.IpAddress, newDevice.IpAddress))
                return;

            SystemLogger.Instance.LogInfo("{0}:Device Update change @ {1}!={2}", _myDevice.SerialNumber,
                                          _myDevice.IpAddress, newDevice.IpAddress);

            //IP change
            _myDevice.IpAddress = newDevice.IpAddress;
        }

        /// <summary>
        /// Blocking outer loop for the worker thread. Each pass may connect and stream, then waits
        /// up to one second on runGate, and a signal there ends the loop.
        /// </summary>
        public override void RunLoop()
        {
            // Without a worker thread there is nothing to name or run on, so the method returns at
            // once.
            if (worker == null)
                return;

            worker.Name = "Streaming Device";

            var firstTime = true;

            
            try
            {
                bool exit;
                do
                {
                    //make sure the last connection attempt isn't too old (10 seconds max)
                    var delta = DateTime.UtcNow.Subtract(_dtLastConnectAttempt).TotalSeconds;

                    // Attempts are rate-limited. A failed or ended session is retried only after
                    // 10 seconds, although the one-second wait below lets the loop check runGate
                    // in between.
                    if(firstTime || delta >= 10)
                    {                        
                        _dtLastConnectAttempt = DateTime.UtcNow;

                        var bElectionUsed = false;
                        // ReadDeviceInfo is only reached on a successful connect, and the device
                        // it returns must equal _myDevice before any streaming starts.
                        var aReturnCode = ConnectSocket(_myDevice.IpAddress, DiscoveryConfig.ProbePort);

                        if (aReturnCode == AserrType.AserrNoError)
                        {
                            //do we already have this device?	
                            var device = ReadDeviceInfo(_myDevice.IpAddress);
                            // bElectionUsed records that a real session ran. It stops the failure
                            // branch below from also reporting a lost connection, because the
                            // streaming loop reports its own disconnections.
                            if (_myDevice.Equals(device)) //exists now
                            {
                                bElectionUsed = true;
                                SystemLogger.Instance.LogInfo("{0}:Streaming Device '{1}' Connection Recovered",
                                                              _myDevice.SerialNumber,
                                                              link.RemoteEndPoint);


                                // The reconnect-successful event is posted only after a loss was
                                // recorded, so the first successful connection posts nothing.
                                if (_bConnectionLost)
                                {
                                    _bConnectionLost = false;
                                    var aEvent = new DeviceEvent(DateTime.UtcNow, _myDevice,
                                                                 AmbientEventType.AseventReconnectSuccessful,
                                                                 AserrType.AserrNoError);
                                    Services.Events.TryEnqueue(aEvent);
                                }


                                //just call the thread function directly
                                ThreadFunctionStreamingDevice();
                            }
                            else
                            {
                                SystemLogger.Instance.LogError("{0}:Streaming device '{1}' not same as '{2}'",
                                                               link.RemoteEndPoint, _myDevice.SerialNumber);
                            }
                            // The socket is closed whether streaming ended or the device did not
                            // match, so each attempt opens a fresh connection.
                            CloseSocket();


                            //shouldn't return unless we need to reconnect
                            SystemLogger.Instance.LogInfo("{0}:Streaming device '{1}' Closed.",
                                                          _myDevice.SerialNumber);
                        }
                        else
                        {
                            SystemLogger.Instance.LogWarning(
                                "{0}: Failed to Re-Open a Connection to the Device - Waiting...",
                                _myDevice.IpAddress);
                        }

                        //if we get here its connection lost
                        if (!bElectionUsed)
                        {
                            // After the first failure, ShowDisconnectionEvent sets the flag, so
                            // every later failure posts reconnect-failed with the ConnectSocket
                            // code and restarts the registry search.
                            if (_bConnectionLost)
                            {
                                var aEvent = new DeviceEvent(DateTime.UtcNow, _myDevice,
                                                             AmbientEventType.AseventReconnectFailed,
                                                             aReturnCode);
                                Services.Events.TryEnqueue(aEvent);
                                DeviceRegistry.BeginSearch();
                            }
                            else
                            {
                                // First failure with no prior loss: report connection lost with
                                // device-not-found. This also arms _bConnectionLost for the later
                                // branches.
                                ShowDisconnectionEvent(AserrType.AserrDeviceNotFound);
                            }
                        }
                    }

                    firstTime = false;

                    // The wait doubles as the one-second pacing between passes and the exit check.
                    exit = runGate.WaitOne(DiscoveryConfig.OneSecondInterval);

                } while (!exit);
            }
            catch (Exception excep)
            {
                SystemLogger.Instance.LogInfo("Thread:Exception Caught @ " + excep.GetType());
            }
            finally
            {
                // Runs on the normal exit and after an exception, so the socket is not left open
                // when the thread ends.
                CloseSocket();
            }
        }

        /// <summary>
        /// Inner receive loop, called directly from RunLoop while the device is connected. It
        /// returns on a lost connection, an exit signal on runGate or a caught exception.
        /// </summary>
        private void ThreadFunctionStreamingDevice()
        {
            try
            { 
                _aLastCommTime = DateTime.UtcNow;

                var bRunning = true;
                while (bRunning)
                {
                    // A zero timeout only polls. When the event is signalled, this pass starts the
                    // EEPROM exchange and skips receiving.
                    if (_EventStopThread.WaitOne(0))
                    {
                        ThreadFunctionIsExiting(); //exit order was issued
                    }
                    else
                    {
                        // Each Receive reads at most 100 bytes. Packets that arrive split are
                        // joined again in ParseReceivedData through sessionTag.
                        var aBuffer = new byte[100];
                        var bResult = link.Receive(aBuffer);
                        // A zero-byte receive is taken as the peer closing the connection, which
                        // ends the loop.
                        if (bResult > 0)
                        {
                            var ntime = DateTime.UtcNow;
                            // A failed parse does not drop the connection by itself. The loop ends
                            // only when no parse has succeeded for at least
                            // FiveSecondInterval.Seconds seconds.
                            var successful = ParseReceivedData(Encoding.ASCII.GetString(aBuffer, 0, bResult));
                            if (successful)
                            {
                                _aLastCommTime = ntime;
                            }
                            else
                            {
                                if(ntime.Subtract(_aLastCommTime).TotalSeconds >= DiscoveryConfig.FiveSecondInterval.Seconds)
                                {
                                    //lost connection
                                    SystemLogger.Instance.LogWarning("Device:Connection Lost, Connect Attempt Failed");
                                    ShowDisconnectionEvent(AserrType.AserrDataTimeoutLost);
                                    bRunning = false;
                                }
                            }
                        }
                        else
                        {
                            //lost connection
                            ShowDisconnectionEvent(AserrType.AserrDataTimeoutLost);
                            bRunning = false;
                            SystemLogger.Instance.LogInfo("Device:Connection Lost, Android Keep Alive");
                        }
                    }

                    //check for exit out
                    if (runGate.WaitOne(0))
                    {
                        return; //exit order was issued
                    }

                    // The EEPROM timeout is checked only once per pass, so a blocking Receive can
                    // delay the failure past five seconds.
                    EepromReceiveConfigurationTimeout();
                }
            }
            catch (ThreadAbortException)
            {
                // ignored
            }
            catch (SocketException)
            {
                //Server has stopped running.
                ShowDisconnectionEvent(AserrType.AserrUnexplainedConnectionLost);
            }
            catch (Exception excep)
            {
                SystemLogger.Instance.LogError("Thread:Exception Caught " + excep);
                ShowDisconnectionEvent(AserrType.AserrUnexplainedConnectionLost);
            }
        }

        public bool IsSameDevice(AmbientDevice d)
        {
            return _myDevice.Equals(d);
        }

        /// <summary>
        /// Appends the new text, then handles at most one packet, the one between the first two
        /// carriage returns. Any further buffered packets wait for the next receive. It returns
        /// true only for a reading or an EEPROM reply that was accepted.
        /// </summary>
        private bool ParseReceivedData(string buffer)
        {
            sessionTag += buffer;
            var bResult = false;
            var bMark = sessionTag.IndexOf('\r');
            if (bMark != -1)
            {
                var bMark2 = sessionTag.IndexOf('\r', bMark + 1);
                if (bMark2 != -1)
                {
                    // The gap counts the first carriage return through the character before the
                    // second one. For example, '\r' at 0 and 6 gives 6: five payload characters
                    // plus the leading one.
                    var bpacketsize = bMark2 - bMark;
                    if (bpacketsize == 6)
                    {
                        bResult = true;
                        // Starts after the first carriage return and takes six characters: five
                        // payload characters plus the closing '\r'. GetReadValue uses indices 0
                        // and 2 to 4.
                        var readdatavalue = GetReadValue(sessionTag.Substring(bMark + 1, bpacketsize).ToCharArray());
                        FindReading(readdatavalue);
                    }
                    else if (bpacketsize == 14)
                    {
                        // This substring keeps the leading '\r' at index 0. ParseStreamMessage's
                        // Substring(6) therefore yields the last eight characters, indices 6 to
                        // 13.
                        var str = sessionTag.Substring(bMark, bpacketsize);

                        bResult = ParseStreamMessage(str);
                    }
                    else
                    {
                        SystemLogger.Instance.LogInfo("Code error got packet size = {0}!", bpacketsize);
                    }

                    // The second carriage return is kept as the start of the next packet. Any text
                    // before the first one is discarded.
                    sessionTag = sessionTag.Substring(bMark2);
                }
            }
            return bResult;
        }

        /// <summary>
        /// Queues the reading. A rejected enqueue posts a connection-lost event and sets
        /// _bConnectionLost, but streaming continues.
        /// </summary>
        private void FindReading(float readValue)
        {
            var aEvent = new DeviceReading(DateTime.UtcNow, _myDevice, readValue);
            AserrType eReturnCode = Services.Readings.Enqueue(aEvent);
            if (eReturnCode != AserrType.AserrNoError)
            {
                SystemLogger.Instance.LogInfo("Device:Connection Lost, Couldn't Process Reading");
                ShowDisconnectionEvent(eReturnCode);

            }
        }

        /// <summary>
        /// Packs 5 + 6 + 6 low bits into a 17-bit integer in hundredths. For example, 'A' (1), '@'
        /// (0) and 'B' (2) give 1&lt;&lt;12 | 0&lt;&lt;6 | 2 = 4098, which is 40.98. The largest
        /// value is 131071, which is 1310.71.
        /// </summary>
        private static float GetReadValue(IList<char> aBuffer)
        {
            //Value = 0.01 * (aBuffer[2] << 12 |  aBuffer[3] << 6  | aBuffer[4]) 
            ulong sValue1 = ((ulong)(aBuffer[2] & 0x1F) << 12) |
            ((ulong)(aBuffer[3] & 0x3F) << 6) |
            (ulong)((aBuffer[4]) & 0x3F);

            // The first character is a status code. Four listed codes return -1; every other
            // character, listed or not, returns the scaled value.
            switch (aBuffer[0])
            {
                case '@':    
                case '%':
                case '!':
                case '|':
                    return -1; //error
                case '&':
                case '}':
                case '^':
                case '{':
                default:
                    return sValue1 / 100.0f;
            }
        }

        /// <summary>
        /// Posts connection-lost and sets _bConnectionLost, so RunLoop's next successful connect
        /// reports a reconnect.
        /// </summary>
        private void ShowDisconnectionEvent(AserrType aError)
        {
            var aEvent = new DeviceEvent(DateTime.UtcNow, _myDevice, AmbientEventType.AseventConnectionLost,
                                         aError);
            Services.Events.TryEnqueue(aEvent);
            // Clearing the timestamp makes the next failed parse exceed the five-second limit at
            // once, unless a successful parse sets it again first.
            _aLastCommTime = DateTime.MinValue;

            _bConnectionLost = true;
        }


        /// <summary>
        /// Only signals the stop event. The streaming loop acts on it on its next pass, which may
        /// wait for a blocking Receive.
        /// </summary>
        public AserrType Wake()
        {
            if (!_EventStopThread.Set())
            {
                SystemLogger.Instance.LogInfo("Failed to Set the Stop Event");
                return AserrType.AserrThreadError;
            }

            return AserrType.AserrNoError;
        }

        /// <summary>
        /// The event is reset first, so one Wake starts at most one request. While an exchange is
        /// busy, TryBegin fails and the signal is dropped.
        /// </summary>
        private void ThreadFunctionIsExiting()
        {
            if (!_EventStopThread.Reset())
            {
                SystemLogger.Instance.LogInfo("Failed to Reset the Stop Event");
            }
            if (_myEepromReceiveConfigurationInfo.TryBegin())
            {
                ThreadFunctionExchangeInfo( Constants.AmbientCommandEepromTransceiveData1 );
            }
        }



        /// <summary>
        /// Ends a stuck exchange once it has been busy longer than FiveSecondInterval.Seconds
        /// seconds. The failure releases the state so a later Wake can start again.
        /// </summary>
        private void EepromReceiveConfigurationTimeout()
        {
            if (_myEepromReceiveConfigurationInfo.isBusy)
            {
                var dtDif = DateTime.UtcNow - _myEepromReceiveConfigurationInfo.busySince;
                if (dtDif.TotalSeconds > DiscoveryConfig.FiveSecondInterval.Seconds)
                {
                    EepromReceiveConfigurationFailed(AserrType.AserrEepromTimeout);
                }
            }
        }

        /// <summary>
        /// Each recognised reply stores its eight payload characters and sends the next command:
        /// 1A, then 1B, 1C and finally 1D. The code does not check the order; whichever tag is
        /// found decides the step.
        /// </summary>
        private bool ParseStreamMessage(string received)
        {
            // Without an exchange in progress, 14-character packets are rejected. Such a packet
            // counts as a failed parse for the data timeout.
            if (!_myEepromReceiveConfigurationInfo.isBusy)
                return false;

            if (received.IndexOf(TotalData, StringComparison.Ordinal) != -1)
            {
                EepromReceiveTotalValues(received.Substring(6));
                ThreadFunctionExchangeInfo(Constants.AmbientCommandEepromTransceiveData2);
                return true;
            }
            else if (received.IndexOf(ChannelAData, StringComparison.Ordinal) != -1)
            {
                EepromReceiveChannelData(received.Substring(6));
                ThreadFunctionExchangeInfo(Constants.AmbientCommandEepromTransceiveData3);
                return true;
            }
            else if (received.IndexOf(ChannelBData, StringComparison.Ordinal) != -1)
            {
                EepromReceiveChannelData2(received.Substring(6));
                ThreadFunctionExchangeInfo(Constants.AmbientCommandEepromTransceiveData4);
                return true;
            }
            else if (received.IndexOf(TwoSixteenBitChannels, StringComparison.Ordinal) != -1)
            {
                // The last reply also carries the checksum. A mismatch or a parse exception fails
                // the exchange; a match publishes Data before Release resets it.
                var bResult = EepromReceiveChannelData3(received.Substring(6));
                if (!bResult)
                {
                    SystemLogger.Instance.LogInfo("Eeprom Failed Checksum!");
                    EepromReceiveConfigurationFailed(AserrType.AserrEepromChecksumNoMatch);
                }
                else
                {
                    EepromReceiveConfigurationComplete();
                    _myEepromReceiveConfigurationInfo.Release();
                }
                return true;
            }

            return false;
        }




        /// <summary>
        /// Release runs before the event is posted, so busy is already false and Data has been
        /// reset by the time listeners see the failure.
        /// </summary>
        private void EepromReceiveConfigurationFailed(AserrType aError)
        {
            //reset flag
            _myEepromReceiveConfigurationInfo.Release();

            var aEvent = new DeviceEvent(DateTime.UtcNow, _myDevice, AmbientEventType.AseventFailedToGetEeprom,
                                         aError);
            Services.Events.TryEnqueue(aEvent);
        }

        /// <summary>
        /// A send failure ends the exchange at once, rather than waiting for the timeout.
        /// </summary>
        private void ThreadFunctionExchangeInfo(string pszSend)
        {
            var aReturn = SendCommand(pszSend);
            if (aReturn == AserrType.AserrNoError)
            {
                return;
            }
            SystemLogger.Instance.LogInfo("Eeprom Receiver, Failed to Transmit Message:" + aReturn.GetType());
            EepromReceiveConfigurationFailed(aReturn);
        }

        /// <summary>
        /// Adds each byte to a 16-bit sum that wraps modulo 65536. For example, 65530 + '0' (48)
        /// gives 42.
        /// </summary>
        private static void ChecksumU16BlockUpdate(ref ushort usLocalChecksum, IEnumerable<byte> data)
        {
            usLocalChecksum = data.Aggregate(usLocalChecksum, (current, t) => (ushort) (current + t));
        }

        /// <summary>
        /// Reads four characters as two two-digit values, one and two, each built as first nibble ×
        /// 10 + second nibble. It packs them as one&lt;&lt;6 | two.
        /// </summary>
        private ushort GetEepromUShort(byte[] data)
        {
            var one = (ushort) (HexNibble((char)data[0]) * PerMonthMSecs + HexNibble((char)data[1]));
            var two = (ushort) (HexNibble((char)data[2]) * PerMonthMSecs + HexNibble((char)data[3]));
            // When either value is nonzero and the first is below 90, 100 is added to it. With
            // nibble values 2, 4, 3 and 5: one is 24, which becomes 124, and two is 35, so the
            // result is 124<<6 | 35 = 7971. All zeros give 0.
            if (one > 0 || two > 0)
            {
                if(one < 90)
                    one += 100;
                return (ushort) ((one << 6)|two);
            }
            else
            {
                return (ushort) ((one << 6)|two);
            }
        }

        /// <summary>
        /// Adds all eight payload bytes to the running checksum. Exceptions are logged and
        /// swallowed, so the next command is still sent, and only the final checksum can reject bad
        /// data.
        /// </summary>
        private void EepromReceiveTotalValues(string buffer)
        {
            try
            { 
                ChecksumU16BlockUpdate( ref _myEepromReceiveConfigurationInfo.Data.SixthCode, Encoding.ASCII.GetBytes(buffer));
                // CharBufferA becomes '0' followed by payload characters 5 to 7.
                _myEepromReceiveConfigurationInfo.Data.CharBufferA[0] = '0';
                _myEepromReceiveConfigurationInfo.Data.CharBufferA[1] = buffer[5];
                _myEepromReceiveConfigurationInfo.Data.CharBufferA[2] = buffer[6];
                _myEepromReceiveConfigurationInfo.Data.CharBufferA[3] = buffer[7];                    
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogInfo("Eeprom Parser Error, Found Exception " + e.GetType());
            }
        }

        /// <summary>
        /// The checksum is updated before parsing, so a payload that throws still counts toward the
        /// total.
        /// </summary>
        private void EepromReceiveChannelData(string buffer)
        {
            try
            {
                ChecksumU16BlockUpdate(ref _myEepromReceiveConfigurationInfo.Data.SixthCode, Encoding.ASCII.GetBytes(buffer));

                var dataD5 = buffer.Substring(0, 4);
                // Parses the first four characters as decimal. A non-digit throws FormatException,
                // which is caught below and leaves FirstCode unchanged.
                _myEepromReceiveConfigurationInfo.Data.FirstCode = Convert.ToUInt16(dataD5);

                var dataD9 = buffer.Substring(4, 4).ToCharArray();
                _myEepromReceiveConfigurationInfo.Data.ThirdCode = HexWord(dataD9);
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogInfo("Eeprom Parser Error, Found Exception " + e.GetType());
            }
        }

        /// <summary>
        /// Second channel reply: the first four characters go to HexWord for Identifier, and the
        /// last four go to GetEepromUShort for FourthCode.
        /// </summary>
        private void EepromReceiveChannelData2(string buffer)
        {
            try
            { 
                ChecksumU16BlockUpdate(ref _myEepromReceiveConfigurationInfo.Data.SixthCode, Encoding.ASCII.GetBytes(buffer));

                var dataD5 = buffer.Substring(0, 4).ToCharArray();
                _myEepromReceiveConfigurationInfo.Data.Identifier = HexWord(dataD5);

                var dataD9 = buffer.Substring(4, 4).ToCharArray();
                _myEepromReceiveConfigurationInfo.Data.FourthCode = GetEepromUShort(System.Text.Encoding.ASCII.GetBytes(dataD9));
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogInfo("Eeprom Parser Error, Found Exception " + e.GetType());
            }
        }

        /// <summary>
        /// Only the first four bytes are added to the checksum. The last four carry the expected
        /// checksum, so the total covers 8 + 8 + 8 + 4 = 28 payload bytes.
        /// </summary>
        private bool EepromReceiveChannelData3(string buffer)
        {
            try
            {
                var dataD5 = System.Text.Encoding.ASCII.GetBytes(buffer.Substring(0, 4));
                ChecksumU16BlockUpdate(ref _myEepromReceiveConfigurationInfo.Data.SixthCode, dataD5);

                _myEepromReceiveConfigurationInfo.Data.FifthCode = GetEepromUShort(dataD5);

                //check the checksum
                var dataD9 = buffer.Substring(4, 4).ToCharArray();
                var dataReadChecksum = HexWord(dataD9);
                // The comparison uses the sum built over the whole exchange, starting from the
                // value Data.Reset left in SixthCode.
                if (dataReadChecksum != _myEepromReceiveConfigurationInfo.Data.SixthCode)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                SystemLogger.Instance.LogInfo("Eeprom Parser Error, Found Exception " + e.GetType());
                return false;
            }
        }

        /// <summary>
        /// Publishes the decoded record under the scheduler lock, then posts EEPROM-ready. The
        /// caller releases the state afterwards.
        /// </summary>
        private void EepromReceiveConfigurationComplete()
        {
            lock (Services.Scheduler)
            {
                Services.Scheduler.AddOrReplace(_myEepromReceiveConfigurationInfo.Data);
            }

            var aEvent = new DeviceEvent(DateTime.UtcNow, _myDevice, AmbientEventType.AseventEepromReady,
                                         AserrType.AserrNoError);
            Services.Events.TryEnqueue(aEvent);
        }

        public AmbientDevice GetDevice()
        {
            return _myDevice;
        }

        /// <summary>
        /// State for a single EEPROM exchange. TryBegin and Release both call Data.Reset, so each
        /// exchange starts from freshly reset fields and checksum.
        /// </summary>
        private class EepromState
        {
            public bool isBusy;
            public DateTime busySince;
            public readonly DecoderState Data;

            public EepromState()
            {
                isBusy = false;
                busySince = default(DateTime);
                Data = new DecoderState();
                Data.Reset();
            }

            /// <summary>
            /// Returns false while an exchange is running, so a second request never overwrites
            /// Data mid-sequence.
            /// </summary>
            public bool TryBegin()
            {
                if (isBusy)
                    return false;

                isBusy = true;
                busySince = DateTime.UtcNow;
                Data.Reset();
                return true;
            }

            public void Release()
            {
                isBusy = false;
                busySince = default(DateTime);
                Data.Reset();
            }
        }
    }
}
