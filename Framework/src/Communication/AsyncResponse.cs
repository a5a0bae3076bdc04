using System;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Utilities;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Waits for the reply to one sent command; it completes on reply, timeout or a nonzero error
    /// code.
    /// </summary>
    public class AsyncResponse : IAsyncResponse, IAsyncResult, IAsyncResponseMonitor, IDisposable
    {
        #region State
        private readonly object asyncState;
        private readonly EventWaitHandle asyncWaitHandle;
        public bool CompletedSynchronously { get { return false; } }
        private bool isCompleted;
        private Timer messageResponseTimer;
        private readonly AsyncCallback callback;
        private MxMessage responseMessage;
        private ByteVector responseMessageData;

        private readonly uint sendingSequenceId;
        private readonly uint sendingDeviceId;
        private int errorCode;
        // Set once by whichever of reply or timeout completes first.
        private int completionClaimed;
        #endregion

        #region Constructors
        public AsyncResponse(uint sendingSequenceId, uint sendingDeviceId, AsyncCallback callback, object state, long millisecondsToTimeout)
        {
            this.sendingSequenceId = sendingSequenceId;
            this.sendingDeviceId = sendingDeviceId;
            this.callback = callback;
            this.asyncState = state;
            asyncWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            // A one-shot timer: period Infinite means it fires at most once.
            messageResponseTimer = new Timer(OnMessageTimeout, state, millisecondsToTimeout,System.Threading.Timeout.Infinite);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (messageResponseTimer != null)
                {
                    messageResponseTimer.Dispose();
                }
                if (asyncWaitHandle != null)
                {
                    asyncWaitHandle.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Properties
        public object AsyncState { get { return asyncState; } }

        public WaitHandle AsyncWaitHandle { get { return asyncWaitHandle; } }
        public bool IsCompleted
        {
            get { return isCompleted; }
            // Set true once, by the first of reply, timeout or error code; the timer is released
            // first.
            private set
            {
                isCompleted = value;
                if (!isCompleted) return;

                if (messageResponseTimer != null)
                {
                    messageResponseTimer.Dispose();
                }
                messageResponseTimer = null;

                if (asyncWaitHandle != null)
                {
                    // The handle is manual reset, so every waiter is released and stays released.
                    asyncWaitHandle.Set();
                }
                if (callback != null)
                {
                    callback(this);
                }
            }
        }
        public MxMessage ResponseMessage { get { return responseMessage; } }
        public ByteVector ResponseMessageData { get { return responseMessageData; } }

        public uint SendingSequenceId { get { return sendingSequenceId; } }

        public uint SendingDeviceId { get { return sendingDeviceId; } }
        #endregion

        #region IAsyncResponse
        public uint ResponseId { get { return sendingSequenceId; } }
        #endregion

        #region IAsyncResponseMonitor

        /// <summary>
        /// Setting 0 changes nothing; any other value completes at once, unless already completed.
        /// </summary>
        public int ErrorCode
        {
            get { return errorCode; }
            set
            {
                if (value != 0 && Interlocked.CompareExchange(ref completionClaimed, 1, 0) != 0) return;
                errorCode = value;
                if (errorCode != 0)
                {
                    IsCompleted = true;
                }
            }
        }
        public bool MessageIn( MxMessage message, ByteVector data = null )
        {
            if (message == null)
            {
                throw new DacssExceptionNullValue( "message" );
            }
            // Both the sequence and the response bit 0x01000000 must match; the top bit is masked
            // away.
            var identifiedResponse = message.Header.Seq == sendingSequenceId &&
                                     (message.Header.Cmd & (uint)Commsg.MsgtypeMask) == (uint)Commsg.MsgtypeResponse;
            if (identifiedResponse && Interlocked.CompareExchange(ref completionClaimed, 1, 0) == 0)
            {
                // The reply is stamped with the device that sent the command.
                message.MsgDeviceId = SendingDeviceId;
                if (data == null)
                {
                    // Raw bytes are rebuilt from the message when the caller gave none.
                    data = message.ToByteVector();
                }
                responseMessageData = data;
                responseMessage = message;
                IsCompleted = true;
            }
            return identifiedResponse;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Runs on a timer thread, so the callback may run there as well.
        /// </summary>
        private void OnMessageTimeout(object state)
        {
            ErrorCode = (int)DacssCommStatusCodes.DacssTimeout;
        }

        #endregion
    }
}
