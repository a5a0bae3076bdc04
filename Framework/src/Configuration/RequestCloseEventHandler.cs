namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// What to do on window close.
    /// </summary>
    public enum RequestCloseMode
    {
        /// <summary>
        /// First member is zero, so a default mode is Cancel.
        /// </summary>
        Cancel,
        Ok,
        Yes,
        No
    }

    /// <summary>
    /// Raised by a view model to ask its window to close.
    /// </summary>
    public delegate void RequestCloseEventHandler(object sender, RequestCloseArgs args);

}
