namespace Garrezo.Objects
{
    /// <summary>
    /// Class LoggingRateInfo.
    /// </summary>
    public class LoggingRateInfo
    {

        /// <summary>
        /// Gets or sets the logging rate.
        /// </summary>
        /// <value>The logging rate</value>
        public int LoggingRate {get;set;}
        /// <summary>
        /// Gets or sets the logging method.
        /// </summary>
        /// <value>The logging method.</value>
        public LoggingMethodType LoggingMethod { get; set; }
        /// <summary>
        /// Gets or sets the averaging interval data %.
        /// </summary>
        /// <value>The averaging interval data perc.</value>
        public int AveragingIntervalDataPerc { get; set; }
    }
}
