using System.Threading;

namespace EVRALIX.Common
{
    public delegate void ThreadStateChangeEvent(IThreadable threadable, Threadable.ThreadStates state, object context);

    /// <summary>
    /// A worker that owns one thread.
    /// </summary>
    public interface IThreadable
    {
        string ThreadName { get; }

        Threadable.ThreadStates ThreadState { get; }

        bool Done { get; set; }

        bool IsShutdown { get; }

        void LaunchThread(string threadName, ApartmentState apartmentState, bool waitUntilRunning);
    }
}
