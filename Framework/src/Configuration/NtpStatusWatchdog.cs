namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    using System.Linq;
    using EVRALIX.ZALSAVIO.Common.Framework.Communication;

    /// <summary>
    /// This class is used for the NTP service monitor process
    /// </summary>
    public class NtpStatusWatchdog : System.IDisposable 
    {
        /// <summary>
        /// This is the matrix object
        /// </summary>
        private readonly EVRALIX.ZALSAVIO.Common.Framework.Configuration.IMatrixStatus _matrixStatus;

        /// <summary>
        /// This is a reference to the timer for the polling
        /// </summary>
        private System.Threading.Timer _timer;

        /// <summary>
        /// Indicates the MxMessageSets down communication we will be using in conjunction with this task
        /// </summary>
        private readonly EVRALIX.ZALSAVIO.Common.Framework.Communication.MxMessageSets _messageSet; 

        /// <summary>
        /// This is the polling interval
        /// </summary>
        private uint _pollInMs = EVRALIX.ZALSAVIO.Common.Framework.Configuration.NtpqStatus.DefaultPollingValueInMs;

        /// <summary>
        /// This is the last status that we received
        /// </summary>
        private EVRALIX.ZALSAVIO.Common.Framework.Configuration.NtpqStatus _lastStatus =
            new EVRALIX.ZALSAVIO.Common.Framework.Configuration.NtpqStatus(string.Empty);

        /// <summary>
        /// This is the object used to synchronize access to the timer and the last status
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="matrixStatus"> this is the Matrix object for this client </param>
        /// <param name="messageSet"> Indicates the MxMessageSets up communication we will be using in conjunction with this task</param>
        public NtpStatusWatchdog(EVRALIX.ZALSAVIO.Common.Framework.Configuration.IMatrixStatus matrixStatus, 
            EVRALIX.ZALSAVIO.Common.Framework.Communication.MxMessageSets messageSet)
        {
            this._matrixStatus = matrixStatus;
            this._messageSet = messageSet;

            // The threshold is static, so each new watchdog overwrites it for every instance; it
            // falls back to 1000 when the setting is absent, and is compared against the absolute
            // parsed offset.
            OffsetThreshold =
                EVRALIX.Common.SettingsUtil.Factory().Get(
                    EVRALIX.ZALSAVIO.Common.Framework.Configuration.ConfigurationKeys.SettingsKeyTimeSyncOffsetThreshold, 1000);
        }

        /// <summary>
        /// This is the threshold of the offset time between Matrix and the local host
        /// Current this value is set to 1 seconds
        /// </summary>
        public static float OffsetThreshold { get; private set; }

        /// <summary>
        /// This is the event handler for the Matrix status call back event
        /// </summary>
        public event System.EventHandler<EVRALIX.ZALSAVIO.Common.Framework.Configuration.MxRspQueryNtpArgs> GetNtpStatus;

        /// <summary>
        /// Starts the timer with default parameters (first callback immediately, then every 64 seconds) 
        /// </summary>
        public void StartTimer()
        {
            // This check runs outside the lock, so two threads calling StartTimer together could
            // each create a timer; ResetTimer calls it while holding the lock.
            if (null != this._timer)
            {
                return;
            }

            // The state argument is unused by Callback; due time 0 fires the first poll at once,
            // then every 64000 ms until ResetTimer changes the period.
            this._timer = new System.Threading.Timer(Callback, this._matrixStatus, 0, EVRALIX.ZALSAVIO.Common.Framework.Configuration.NtpqStatus.DefaultPollingValueInMs);
            EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo("Start the NTP status watch dog timer for Matrix [{0}]", this._matrixStatus.Name);
        }

        /// <summary>
        /// Stop the timer manually.
        /// </summary>
        public void StopTimer()
        {
            // Taking the same lock as StatusCallback and ResetTimer keeps a callback from changing
            // the period of a timer being disposed here.
            lock (this._lockObj)
            {
                if (null == this._timer)
                {
                    return;
                }

                this._timer.Dispose();
                this._timer = null;
                EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo("Stop the NTP status watch dog timer for Matrix [{0}]", this._matrixStatus.Name);
            }
        }

        /// <summary>
        /// This function resets the timer based on the estimated next sync time that the Matrix gives us
        /// </summary>
        /// <param name="newTimeInMs">The new interval between two consecutive callbacks, in milliseconds.<remarks>Specify Timeout.Infinite to prevent the timer from restarting.</remarks></param>
        public void ResetTimer(uint? newTimeInMs = null)
        {
            // The current period is read before the lock, so a concurrent change between this read
            // and the comparison can make the comparison use a stale value.
            var pollInMs = this._pollInMs;
            lock (this._lockObj)
            {
                // With no timer, a reset starts one on the default period and ignores the
                // requested value; after StopTimer, the next status callback therefore restarts
                // polling.
                if (null == this._timer)
                {
                    this.StartTimer();
                    return;
                }

                // A null value or an unchanged period leaves the timer alone, so the countdown to
                // the next poll is not restarted needlessly.
                if (!newTimeInMs.HasValue || pollInMs == newTimeInMs.Value)
                {
                    return;
                }

                this._pollInMs = newTimeInMs.Value;
                // The due time equals the period, so the next poll is a full period away, not
                // immediate.
                this._timer.Change(this._pollInMs, this._pollInMs);
            }
        }

        /// <summary>
        /// In this function, we're going to:
        /// 1) Invoke the callback event so that the manager can delegate to it
        /// 2) Get the result from the event
        /// 3) Invoke the callback general message event again for general message event's callback to handle it.
        /// </summary>
        /// <param name="messageObject">
        /// Instance of <see cref="EVRALIX.ZALSAVIO.Common.Framework.Communication.MxRspQueryNtp"/>.
        /// </param>
        /// <returns>
        /// Instance of <see cref="EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessage"/>.
        /// </returns>
        private EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessage StatusCallback(EVRALIX.ZALSAVIO.Common.Framework.Communication.MxRspQueryNtp messageObject)
        {
            lock (this._lockObj)
            {
                // Each response replaces the last status, including with an invalid one; a null
                // raw string gives an invalid status with no original text.
                var rawNtpStatus = messageObject.NtpStatus;
                this._lastStatus = new EVRALIX.ZALSAVIO.Common.Framework.Configuration.NtpqStatus(rawNtpStatus);
                EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo(
                    "Received the NTP status from Matrix [{0}] with raw value: \n {1}",
                    this._matrixStatus.Name,
                    this._lastStatus.OriginalStatus);

                var strTimeSyncFailed = string.Format("NTP service status of Matrix [{0}]", this._matrixStatus.Name);
                EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessageCode code;
                string msg;
                // The checks run in order and the first failing one wins: unparseable, local or
                // PPS refid, offset too large, then the peer not being this workstation.
                if (!this._lastStatus.IsValid)
                {
                    code = EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessageCode.MatrixTimeSyncUnacceptable;
                    msg = string.Format("{0}: Cannot parse the output. Please reset the Matrix [{1}]", strTimeSyncFailed, this._lastStatus.OriginalStatus);
                }
                else if (
                    this._lastStatus.Refid.Contains("LOCAL") ||
                        this._lastStatus.Refid.Contains("PPS"))
                {
                    code = EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessageCode.MatrixTimeSyncUnacceptable;
                    msg = string.Format("{0}: Matrix is not sync to network time server, Please checking the Matrix network setting.", strTimeSyncFailed);
                }
                else if (System.Math.Abs(this._lastStatus.Offset) > OffsetThreshold)
                {
                    code = EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessageCode.MatrixTimeSyncUnacceptable;
                    msg = string.Format("{0}: Time offset exceed threshold, Please checking Matrix's and local workstation's date and time.\n Threshold:{1}",
                        strTimeSyncFailed, OffsetThreshold);
                }
                else
                {
                    bool isIpAddress = false;
                    System.Net.IPAddress address;
                    // Remote keeps a leading tally character when it is not a sign the parser
                    // strips, so a non-digit first character is dropped before parsing as an IP
                    // address.
                    if(System.Net.IPAddress.TryParse(
                            char.IsNumber(this._lastStatus.Remote[0]) ? 
                                this._lastStatus.Remote :
                                this._lastStatus.Remote.Substring(1), out address))
                    {
                        // Acceptable only when the controller's peer address is one of this
                        // workstation's own addresses; a DNS failure here throws out of the lock
                        // and the callback.
                        isIpAddress = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList.Contains(address);
                    }

                    if (!isIpAddress)
                    {
                        code = EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessageCode.MatrixTimeSyncUnacceptable;
                        // If the remote is not an IP address, address stays null and the message
                        // shows empty brackets.
                        msg = string.Format("{0}: Matrix is not set to use local time. Please use [sys date] or getsystemtime to get Matrix's remote IP [{1}]",
                            strTimeSyncFailed, address);
                    }
                    else
                    {
                        code = EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessageCode.MatrixTimeSyncAcceptable;
                        msg = string.Format("{0}: Matrix is in acceptable range Threshold: [{1}]",
                            strTimeSyncFailed, OffsetThreshold);
                    }
                }

                var evtGeneralMessageObject = new EVRALIX.ZALSAVIO.Common.Framework.Communication.DacssEvtGeneralMessage
                {
                    MessageSet = (uint)this._messageSet,
                    MessageCode = (short)code
                };

                evtGeneralMessageObject.MatrixModel = this._matrixStatus.Model;
                evtGeneralMessageObject.MatrixSerial = this._matrixStatus.Serial;
                evtGeneralMessageObject.Message = msg;

                // Polls again 8 s after the controller's estimated next sync, e.g. poll 64 and
                // when 20 give 44000 + 8000 = 52000 ms; the lock is reentrant, so calling
                // ResetTimer here cannot deadlock.
                this.ResetTimer(this._lastStatus.EstimatedMillisecToNextSync + 8000);

                return evtGeneralMessageObject;
            }
        }

        /// <summary>
        /// This is the callback function for the timer that triggers timer
        /// </summary>
        /// <param name="state"> the timer state </param>
        private void Callback(object state)
        {
            // While disconnected, nothing is queried and the period stays as last set; the logged
            // raw value is from the previous response.
            if (!this._matrixStatus.IsConnected)
            {
                EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo(
                    "Matrix [{0}] is disconnected, please check network connection Raw Value:\n {1})",
                        this._matrixStatus.Name,
                        this._lastStatus.OriginalStatus);
                return;
            }

            this.TriggerStatusEvent();
        }

        /// <summary>
        /// This function triggers the Matrix status  event to send out a status query to Matrix's
        /// </summary>
        private void TriggerStatusEvent()
        {
            // With no subscriber, no query is sent and the timer keeps firing without effect.
            if (null != this.GetNtpStatus)
            {
                this.GetNtpStatus.Invoke(this, new EVRALIX.ZALSAVIO.Common.Framework.Configuration.MxRspQueryNtpArgs(
                    this.StatusCallback));
            }
        }

        /// <summary>
        /// Public function for IDisposable
        /// </summary>
        public void Dispose()
        {
            this.StopTimer();
        }
    }
}
