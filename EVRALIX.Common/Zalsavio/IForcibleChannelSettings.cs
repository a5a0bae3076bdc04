namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// Channel settings the host can force on a configuration driver: enabled and sample period.
    /// </summary>
    public interface IForcibleChannelSettings
    {
        int ChannelNumber { get; }

        bool Enabled { get; }

        /// <summary>Sample period in 100 ns ticks.</summary>
        long TicksPerSample { get; }
    }
}
