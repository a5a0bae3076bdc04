/*
 * Supplies fixed buffer limits through IBufferSettings: 1000 cycles, 100 events and 100 bad-data
 * marks, returned as constants without configuration.
 */
namespace Garrezo.Objects
{
    class BufferSettings : IBufferSettings
    {
        private const int DefaultMaxBufferCycles = 1000;
        private const int DefaultMaxBufferEvents = 100;
        private const int DefaultMaxBufferBadDataMarks = 100;

        public int MaxBufferCycles => DefaultMaxBufferCycles;
        public int MaxBufferEvents => DefaultMaxBufferEvents;
        public int MaxBufferBadDataMarks => DefaultMaxBufferBadDataMarks;
    }
}
