/*
 * Declares an experiment log that opens and closes a store by path, records entries directly or
 * through a flushed queue, and reads them back.
 */
using System;
using System.Collections.Generic;

namespace Garrezo.Log
{
    public interface IExperimentLog
    {
        void Open(string path);

        void Close();

        bool IsOpen();

        void SetUser(String user);

        void WriteEntry(ExperimentLogEntry entry);

        void QueueEntry(ExperimentLogEntry entry);

        void FlushQueue();

        IEnumerable<ExperimentLogEntry> GetEntries();
    }
}
