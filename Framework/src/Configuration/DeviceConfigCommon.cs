/*
 * Wraps a transform controller and a shared matrix status to run the exchanges every device config
 * needs: ping, connect, disconnect, NTP address, matrix name and version commands, plus lookup of
 * the device's UPnP description. Most sends go through Send<T>, which stamps the current
 * ConnectionId on the command and reduces the reply to one error code. SendConnect and Disconnect
 * call the controller directly, and SendConnect is what stores a new ConnectionId. The NTP
 * watchdog raises GetNtpStatus, which queues a query on a thread-pool thread through
 * AsyncProcessSendDispatch and CallFunc. The reply goes to the watchdog's own callback under the
 * status SyncRoot lock, and whatever that callback returns is broadcast to transformers.
 */
namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration {
    #region using
    using EVRALIX.ZALSAVIO.Common.Framework.Communication;
    using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
    using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
    using EVRALIX.Common;
    using EVRALIX.Common.Logging;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    #endregion

    /// <summary>
    /// Does the things that all device configs need to do.
    /// NTP watchdog sending logic, setting ntp, find device
    /// description, set matrix name, connect and
    /// other things that involve common communication with the network and
    /// need to be 'protected' from unnecessary errors.
    /// </summary>
    public class DeviceConfigCommon : IDisposable {
        public const int SecondsOfDeadAirBeforePing = 5; //5 was last tested

        private readonly ITransformController _transformController;
        private readonly MxMessageSets _mxMessageSet;
        private readonly IMatrixStatus _matrixStatus;
        private NtpStatusWatchdog _ntpStatusWatchdog;
        /// <summary>
        /// Filled once from the constructor argument; UpnpList hands it to the controller to limit
        /// which models are listed.
        /// </summary>
        private readonly List<uint> _validMatrixModels = new List<uint>();

        private delegate void CallMxProcessSendDispatch(MxCommandMessage mxMsg, int numTrys, MxResponseCallback callback, object state);

        /// <summary>
        /// Both transformController and mxStatus are required, and validMxModels must be non-null
        /// because AddRange throws on null. The watchdog is created and subscribed here, but its
        /// timer runs only after NtpStartWatchdog.
        /// </summary>
        public DeviceConfigCommon(ITransformController transformController, IMatrixStatus mxStatus, MxMessageSets mxMessageSet, IEnumerable<uint> validMxModels) {
            Logger = SystemLogger.Instance; //must initialize the logger - if it's null in a library pretty much fails

            if (transformController == null) throw new DacssExceptionNullValue("The transforCotnroller cannot be null.");
            if (mxStatus == null) throw new DacssExceptionNullValue("The mxStatus cannot be null.");
            _transformController = transformController;
            _matrixStatus = mxStatus;
            _mxMessageSet = mxMessageSet;
            _validMatrixModels.AddRange(validMxModels);

            // ReSharper disable once InconsistentNaming
            _ntpStatusWatchdog = new NtpStatusWatchdog(_matrixStatus, _mxMessageSet);
            _ntpStatusWatchdog.GetNtpStatus += GetNtpStatus;
        }

        /// <summary>
        /// Raised by the watchdog. A numTrys of 0 still makes one attempt in CallFunc, because its
        /// do-while tests the count after the first send. On success, NtpStatusMxResponse receives
        /// these same args as its state.
        /// </summary>
        private void GetNtpStatus(object sender, MxRspQueryNtpArgs mxRspQueryNtpArgs) {
            MxCmdQueryNtp mxCmdQueryNtp = new MxCmdQueryNtp();
            AsyncProcessSendDispatch(mxCmdQueryNtp, 0, NtpStatusMxResponse, mxRspQueryNtpArgs);
        }

        /// <summary>
        /// Unsubscribes before disposing so the watchdog cannot call back into this object, then
        /// clears the field. NtpStopWatchdog tolerates the null afterwards, but NtpStartWatchdog
        /// needs the watchdog and so must run before Dispose.
        /// </summary>
        protected virtual  void Dispose(bool disposing) {
            if (disposing) {
                if (_ntpStatusWatchdog != null) {
                    _ntpStatusWatchdog.GetNtpStatus -= GetNtpStatus;
                    _ntpStatusWatchdog.Dispose();
                }
                _ntpStatusWatchdog = null;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The mx message described by the args is sent
        /// and gets back the NTP status and calls
        /// back.
        /// </summary>
        /// <param name="mxMsgResponse"></param>
        /// <param name="args"></param>
        private void NtpStatusMxResponse(MxResponseMessage mxMsgResponse, object args) {
            var mxRspQueryNtpArgs = args as MxRspQueryNtpArgs;
            // Runs on the worker thread, so exceptions thrown here are caught and logged by
            // CallFunc rather than reaching any caller.
            if (mxRspQueryNtpArgs == null) throw new DacssExceptionNullValue("The callback arguments to NtpStatusMxResponse must be MxRspQueryNtpArgs.");

            var mxRspQueryNtp = mxMsgResponse as MxRspQueryNtp;
            if (mxRspQueryNtp == null) throw new DacssExceptionNullValue("The message returned should be a MxRspQueryNtp but was null instead.");

            // The args' Callback builds a follow-up message from the reply while holding the
            // status lock, so it cannot interleave with Disconnect or other locked updates. A null
            // result means nothing is broadcast.
            lock (_matrixStatus.SyncRoot) {
                var msg = mxRspQueryNtpArgs.Callback(mxRspQueryNtp);
                if (msg != null) BroadcastMsgToTransformers(msg);
            }
        }

        public void NtpStartWatchdog() {
            _ntpStatusWatchdog.StartTimer();
        }

        public void NtpStopWatchdog() {
            if (_ntpStatusWatchdog != null) _ntpStatusWatchdog.StopTimer(); else Logger.LogInfo("_ntpStatusWatchdog is null.");
        }

        /// <summary>
        /// Returns the live list, so a caller that changes it also changes which models later
        /// UpnpList calls request.
        /// </summary>
        public List<uint> ValidMatrixModels {
            get { return _validMatrixModels; }
        }

        /// <summary>
        /// Implemented for compatibility with DeviceConf object.
        /// </summary>
        public ISystemLogger Logger { get; set; }

        public DeviceDescription FindDeviceDescription() {
            return FindDeviceDescription(_matrixStatus.Model, _matrixStatus.Serial);
        }

        /// <summary>
        /// Model and serial are written in invariant culture (model 42 becomes "42") and compared
        /// as exact strings with each listed description. The first match is returned, or null when
        /// none matches.
        /// </summary>
        public DeviceDescription FindDeviceDescription(uint model, uint serial) {
            string snModelNumber = model.ToString(CultureInfo.InvariantCulture);
            string snSerialNumberString = serial.ToString(CultureInfo.InvariantCulture);
            return UpnpList().FirstOrDefault(c => c.ModelNumber == snModelNumber && c.SerialNumber == snSerialNumberString);
        }

        public IList<DeviceDescription> UpnpList() {
            return _transformController.UpnpList(ValidMatrixModels);
        }

        public void BroadcastMsgToTransformers(MxMessage msg) {
            _transformController.TransformerIncomingBroadcast(msg);
        }

        /// <summary>
        /// Returns None only when the reply is an MxRspMatrixPing whose own error code is None; the
        /// reply itself is discarded.
        /// </summary>
        public int SendPing() {
            MxMessage mxCmdMatrixPing = new MxCmdMatrixPing();
            MxMessage rsp;
            var e = Send<MxRspMatrixPing>(mxCmdMatrixPing, out rsp);
            return e;
        }

        public int SendConnect(DeviceDescription devDesc) {
            var serial = devDesc.SerialNumberAsUint();
            DacssCmdConnect mxCmd = new DacssCmdConnect(devDesc.IpAddressStr, devDesc.ToString(), serial) {ConnectionId = _matrixStatus.ConnectionId};
            MxMessage msg;
            var e = _transformController.Send(mxCmd, out msg);
            var p = msg as DacssRspConnect;
            // Every failure collapses to DacssConnectFail: a transport error, a reply of another
            // type, ConnectionMade false, or a ConnectionId of 0. Only a success stores the new
            // ConnectionId, which later Send<T> calls then stamp on their commands.
            if (e != (int)ErrorCodes.None || p == null || !p.ConnectionMade || p.ConnectionId == 0) e = (int)ErrorCodes.DacssConnectFail;
            if (e == (int)ErrorCodes.None) _matrixStatus.ConnectionId = p.ConnectionId;
            return e;
        }

        public void Disconnect(bool activelyDisconnect) {
            // Holding SyncRoot keeps the IsConnected check and the state changes together. Nothing
            // is sent when the status is already disconnected.
            lock (_matrixStatus.SyncRoot) {
                if (_matrixStatus.IsConnected) {
                    try {
                    SystemLogger.Instance.LogInfo(
                        "Starting disconnect with activelyDisconnect of '{0}' for MO '{1}'.", activelyDisconnect,
                        _matrixStatus.Name);
                    // activelyDisconnect travels in UserContextObject as the text "True" or
                    // "False".
                    DacssCmdDisconnect mxCmdDisconnect = new DacssCmdDisconnect { ConnectionId = _matrixStatus.ConnectionId, UserContextObject = string.Format("{0}", activelyDisconnect)};
                    mxCmdDisconnect.ConnectionId = _matrixStatus.ConnectionId;

                        MxMessage msg;
                        var e = _transformController.Send(mxCmdDisconnect, out msg);
                        var resetConn = msg as DacssRspDisconnect;
                        if (e == (int)ErrorCodes.None && resetConn != null) {
                            _matrixStatus.IsConnected = false;
                            // Only an active disconnect resets the machine state; a passive one
                            // keeps it.
                            if (activelyDisconnect) _matrixStatus.ResetMachineState();
                            Logger.LogTrace("Disconnected response: '{0}'.", resetConn);
                        } else {
                            Logger.LogError("The send did not return anything.");
                            // This throw is caught by the catch below, which logs it, marks the
                            // status disconnected and rethrows.
                            throw new DacssException("Disconnected failed!", mxCmdDisconnect.ConnectionId);
                        }
                    } catch (Exception exp) {
                        Logger.LogError("***** Device Disconnect Failed. ***** {0}", exp);
                        // Every path through the connected branch, success or failure, ends with
                        // IsConnected false.
                        _matrixStatus.IsConnected = false;
                        throw;
                    }
                }
            }

        }

        public void DisconnectedMessageReceived(DacssRspDisconnect msg) {
            if (msg == null) throw new DacssExceptionNullValue("The message cannot be null.");
            lock (_matrixStatus.SyncRoot) {
                // Requiring a matching ConnectionId stops a disconnect reply for an older
                // connection from clearing the current one. Replies that carry an error are
                // ignored.
                if (msg.ErrorCode == (int)ErrorCodes.None && _matrixStatus.ConnectionId == msg.ConnectionId) _matrixStatus.IsConnected = false;
            }
        }

        /// <summary>
        /// Every early exit returns DacssConnectFail. When no address is given, the local IP from
        /// this device's UPnP description is used instead. The lock is held for the whole exchange,
        /// including the send.
        /// </summary>
        public int SendSetNtpServerAddress( string ipAddressString = null) {
            int errCode = (int)ErrorCodes.DacssConnectFail;
            lock(_matrixStatus.SyncRoot) {
                if (string.IsNullOrWhiteSpace(ipAddressString)) {
                    DeviceDescription devDesc = FindDeviceDescription();
                    if (devDesc == null) {
                        Logger.LogError("Failed to set '{0}'s NTP server because {1}.", _matrixStatus.Name, "I could not find the DeviceDescription for the mt");
                        return errCode;
                    }
                    ipAddressString = devDesc.LocalIpAddressStr;
                    if (ipAddressString == null) {
                        Logger.LogError("Failed to set '{0}'s NTP server because {1}.", _matrixStatus.Name, "the DeviceDescription for the mt returned a null IP address");
                        return errCode;
                    }
                }

                if (!_matrixStatus.IsConnected) {
                    Logger.LogError("Failed to set '{0}'s NTP server because {1}.", _matrixStatus.Name, "the system isn't connected");
                    return errCode;
                }

                try {
                    MxCmdSetNtpAddress mxCmdSetNtpAddress = new MxCmdSetNtpAddress {
                        IpAddress = ipAddressString // ActualDacssIpAddress
                    };
                    MxMessage rsp;
                    errCode = Send<MxRspSetNtpAddress>(mxCmdSetNtpAddress, out rsp);
                } catch (Exception e) {
                    // A send that throws is reported as GeneralDacssRuntimeException instead of
                    // escaping to the caller.
                    errCode = (int)ErrorCodes.GeneralDacssRuntimeException;
                    Logger.LogError(e);
                }

                if (errCode == (int)ErrorCodes.None) Logger.LogInfo("Set Matrix '{0}' NTP Address to '{1}'.", _matrixStatus.Name, ipAddressString);
                else Logger.LogError("Failed to set '{0}''s NTP server to '{1}'.  Error: '{2}'", _matrixStatus.Name, ipAddressString, errCode);

                return errCode;
            }
        }

        /// <summary>
        /// Sets the matrix name on the device when it differs from the current name.
        /// </summary>
        /// <returns></returns>
        public int SendSetMatrixNameIfDiff(string currentName, int maxNameLength) {
            int errCode = (int)ErrorCodes.None;

            string nodeName = _matrixStatus.Name;
            // A blank status name is not sent, yet still returns None as a success.
            if (string.IsNullOrWhiteSpace(nodeName)) {
                Logger.LogWarning("Tried to set the matrix name to a null or blank string; not setting MO Name at all.");
                return errCode;
            }
            // Truncation happens before the comparison. For example, "Matrix-Room-12" with
            // maxNameLength 8 becomes "Matrix-R", so a device already holding that cut name is not
            // updated again.
            if (nodeName.Length > maxNameLength) nodeName = nodeName.Substring(0, maxNameLength);

            if (currentName == nodeName) {
                Logger.LogTrace("Not setting MO Name to '{0}' because it is the same as in the MO.", nodeName);
                return errCode;
            }

            errCode = SendSetMatrixName(nodeName);
            return errCode;
        }

        public int SendSetMatrixName(string name) {
            MxMessage mxMsgCmd = new MxCmdSetMatrixName(name);
            MxMessage rsp;
            var errCode = Send<MxRspSetMatrixName>(mxMsgCmd, out rsp);
            if (errCode == (int)ErrorCodes.None) Logger.LogInfo("Set Device '{0}' MO Name to '{1}'.", _matrixStatus.Name, name);
            else Logger.LogError("Failed to set Device '{0}''s MO Name to '{1}'.  Error: '{2}'", _matrixStatus.Name, name, errCode);

            return errCode;
        }

        /// <summary>
        /// On failure the out parameter is a fresh empty response rather than the reply, so callers
        /// must check the returned code before trusting its version fields.
        /// </summary>
        public int SendGetDacssVersion(out MxRspGetDacssVersion mxRspGetDacssVersion) {
            MxMessage mxCmd = new MxCmdGetDacssVersion();
            MxMessage msg;
            var errCode = Send<MxRspGetDacssVersion>(mxCmd, out msg);
            var rsp = (MxRspGetDacssVersion)msg;
            if (errCode == (int)ErrorCodes.None) Logger.LogInfo("Device '{0}' MO Version: {1}.{2}.{3}", _matrixStatus.Name, rsp.MajorVersion, rsp.MinorVersion, rsp.BuildVersion);
            else Logger.LogError("Failed to query Device '{0}''s MO Version.  Error: '{1}'", _matrixStatus.Name, errCode);

            mxRspGetDacssVersion = errCode == (int)ErrorCodes.None ? rsp : new MxRspGetDacssVersion();

            return errCode;
        }

        /// <summary>
        /// Call BeginInvoke on this method to send a message in another thread.
        ///
        /// See https://msdn.microsoft.com/en-us/library/2e08f6yc(v=vs.110).aspx
        /// </summary>
        /// <param name="mxMsg">Message to that is sent to the MO.</param>
        /// <param name="numTrys">Num of numTrys before giving up and reporting an error msg to transformer.</param>
        /// <param name="callback">Func to call if the send succeeds.  Its an end-user exception if this isnt'null and is exception thrown.</param>
        /// <param name="state">This is passed to the callback.</param>
        public IAsyncResult AsyncProcessSendDispatch(MxCommandMessage mxMsg, int numTrys, MxResponseCallback callback, object state) {
            // BeginInvoke runs CallFunc on a thread-pool thread and returns at once. No completion
            // callback is given and EndInvoke is not called here, so results reach others only
            // through the callback or broadcasts.
            return new CallMxProcessSendDispatch(CallFunc).BeginInvoke(mxMsg, numTrys, callback, state, null, null);
        }

        private void CallFunc(MxCommandMessage mxMsg, int numTrys, MxResponseCallback callback, object state) {
            // The first attempt runs immediately and every retry waits ten seconds. With numTrys
            // 3, the sends start at about 0, 10 and 20 seconds; numTrys 0 or 1 gives a single
            // send.
            var sleeptime = 0;
            try {
                int errcode = 0;
                do {
                    if (sleeptime > 0) SystemLogger.Instance.LogInfo("Attempt of '{0}' did not complete on try '{1}', attempting again.", mxMsg.GetType().Name, errcode, numTrys);
                    System.Threading.Thread.Sleep(sleeptime);
                    sleeptime = 1000*10; //this means that it will sleep SECONDS*10.

                    MxMessage msg = mxMsg;
                    MxMessage rsp;
                    errcode = Send<MxResponseMessage>(msg, out rsp);
                    // A non-None code or a null reply counts as a failed attempt. On success the
                    // callback runs and the loop ends early.
                    if (errcode == (int)ErrorCodes.None && rsp != null) {
                        if (callback != null) callback(rsp as MxResponseMessage, state);
                        break;
                    }
                } while (--numTrys > 0);

                // After the last failed try, a DacssCommFail status message carrying the final
                // error code is broadcast to transformers and logged.
                if (errcode != (int)ErrorCodes.None) {
                    var comStatusMsg = new DacssCommunicationsStatusMessage((uint)_mxMessageSet, (int)ErrorCodes.DacssCommFail, _matrixStatus.Name, string.Format("Matrix '{0}'' failed to '{1}', the Matrix may have stopped sending the data.", _matrixStatus.Name, mxMsg.GetType().Name), false) { ErrorCode = (short)errcode };
                    _transformController.TransformerIncomingBroadcast(comStatusMsg);

                    SystemLogger.Instance.LogError(comStatusMsg.Message);
                }
            } catch (Exception exp) {
                //this would only be a program runtime error.
                SystemLogger.Instance.LogError(exp);
            }
        }

        /// <summary>
        /// Sends the cmd to the device and returns the result.
        /// </summary>
        /// <param name="ngCmd"></param>
        /// <param name="rspMessage"></param>
        /// <returns></returns>
        public int Send<T>(MxMessage ngCmd, out MxMessage rspMessage) where T : MxResponseMessage  {
            // Stamps the command with the status's current ConnectionId before sending. A
            // transport error code is returned as is. After a transport success, a missing reply
            // or one not of type T becomes DacssConnectFail; otherwise the reply's own ErrorCode
            // is returned.
            ngCmd.ConnectionId = _matrixStatus.ConnectionId;
            var errCode = _transformController.Send(ngCmd, out rspMessage);
            if (errCode == (int)ErrorCodes.None) {
                var msg = rspMessage as T;
                if (msg == null) {
                    if (rspMessage == null) {
                        Logger.LogError("Sending MO '{0}' did not return true to connection, rspMessage was null expected '{1}'.", ngCmd.GetType().Name, typeof(T).Name);
                    } else {
                        Logger.LogError("Sending MO '{0}' did not return true to connection, returned type was '{1}' expected '{2}'.", ngCmd.GetType().Name, rspMessage.GetType().Name, typeof(T).Name);
                    }
                    errCode = (int)ErrorCodes.DacssConnectFail;
                } else {
                    errCode = msg.ErrorCode;
                    if (errCode != (int)ErrorCodes.None) Logger.LogError("Sending command '{0}' returned error code: '{1}'.", ngCmd.GetType().Name, errCode);
                }
            }
            return errCode;
        }
    }
}
