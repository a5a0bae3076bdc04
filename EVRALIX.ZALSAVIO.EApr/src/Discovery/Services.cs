namespace Discovery
{
    /// <summary>
    /// The queues shared by the discovery threads: device and search events, streamed readings,
    /// and the EEPROM data read from the instruments.
    /// </summary>
    internal static class Services
    {
        public static readonly BoundedQueue Events = new BoundedQueue();

        public static readonly BoundedStatusQueue Readings = new BoundedStatusQueue();

        public static readonly DecoderStateList Scheduler = new DecoderStateList();
    }
}
