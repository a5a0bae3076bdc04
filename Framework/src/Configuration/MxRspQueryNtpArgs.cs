namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    using System;
    using EVRALIX.ZALSAVIO.Common.Framework.Communication;

    /// <summary>
    /// This is the class that defines the argument type of MxRspQueryNtpCallbackArgs
    /// </summary>
    public class MxRspQueryNtpArgs : System.EventArgs
    {
        /// <summary>
        /// This is the callback function to handle the GeneralMessageEvent arguments
        /// </summary>
        private MxRspQueryNtpCallback _callback;

        /// <summary>
        /// This is the constructor for the MxRspQueryNtpCallbackArgs object instance
        /// </summary>
        /// <param name="callback"> the callback to be set </param>
        public MxRspQueryNtpArgs(MxRspQueryNtpCallback callback)
        {
            // The receiver of the query event calls this callback with the controller's response
            // and gets back the general message to raise.
            this.Callback = callback;
        }

        /// <summary>
        /// This is the callback function to handle the StatusCallback event. 
        /// </summary>
        public MxRspQueryNtpCallback Callback
        {
            get { return this._callback; }
            set { this._callback = value; }
        }
    }
}
