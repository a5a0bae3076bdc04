namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    using System;

    /// <summary>
    /// This class defines the closing args which will allow applications to ask the LDA to shutdown
    /// </summary>
    public class RequestCloseArgs : EventArgs
    {
        /// <summary>
        ///  the mode for the application being requested to close
        /// </summary>
        private RequestCloseMode _mode;

        /// <summary>
        /// Constructor for the RequestCloseArgs
        /// </summary>
        /// <param name="mode"> This is the requested mode for the application </param>
        public RequestCloseArgs(RequestCloseMode mode)
        {
            // Carries the close mode to the handler of a close request; the setter lets a handler
            // change the mode after creation.
            this.Mode = mode;
        }

        /// <summary>
        /// Gets or sets the requested close mode
        /// </summary>
        public RequestCloseMode Mode
        {
            get { return this._mode; }
            set { this._mode = value; }
        }
    }
}
