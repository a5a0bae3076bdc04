namespace Garrezo.UI.ExperimentStart
{
    /// <summary>
    /// Specifies which mode to use when opening a file dialog.
    /// </summary>
    public enum DialogMode
    {
        /// <summary>
        /// Create a fresh experiment
        /// </summary>
        CreateMode,
        
        /// <summary>
        /// Open a new screen for save
        /// </summary>
        SaveMode,

        /// <summary>
        /// Import a new protocol
        /// </summary>
        ImportMode
    }
}
