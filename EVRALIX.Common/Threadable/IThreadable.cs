using System.Threading;
using EVRALIX.Common.Threadable;

namespace EVRALIX.Common
{
    public delegate void ThreadStateChangeEvent(IThreadable threadable, ThreadStates state, object context);

    /// <summary>
    /// A worker that owns one thread.
    /// </summary>
    public interface IThreadable
    {
        string ThreadName { get; }

        ThreadStates ThreadState { get; }

        bool Done { get; set; }

        bool IsShutdown { get; }

        void LaunchThread(string threadName, ApartmentState apartmentState, bool waitUntilRunning);
    }
}
