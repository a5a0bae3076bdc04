using System;

namespace Garrezo.Objects
{
    /// <summary>
    /// The writes of one subject's marks shard that BufferedMarksDatabaseWriter queues.
    /// </summary>
    internal interface IMarksDatabaseShard : IWriteBatch
    {
        void AddCycle(long subjectChannelId, long[] marks);
        void AddEvent(long eventIndex, string eventName, DateTime time);
        void AddBadDataMark(long subjectChannelId, DateTime start, DateTime end);
    }
}
