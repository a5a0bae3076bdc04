namespace Garrezo.Objects
{
    /// <summary>
    /// Class ExportStatus.
    /// </summary>
    public class ExportStatus
    {
        /// <summary>
        /// Gets or sets the status text.
        /// </summary>
        /// <value>The status text.</value>
        public string StatusText { get; set; }

        /// <summary>
        /// Gets or sets the percentage.
        /// </summary>
        /// <value>The percentage.</value>
        public int Percentage { get; set; }
    }
}
