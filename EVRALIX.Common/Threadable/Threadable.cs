using System;
using System.Diagnostics;
using System.Threading;

namespace EVRALIX.Common
{
    /// <summary>
    /// A worker that owns one thread: LaunchThread starts it and calls Run; when Run returns,
    /// ThreadShuttingDown is called and IsShutdown becomes true. Setting Done asks Run to end.
    /// </summary>
    public abstract class Threadable : IThreadable, IDisposable
    {
        /// <summary>
        /// States of the thread. Flags: a final state may carry Error and NON_RECOVERABLE_BIT.
        /// STOPPED is the upper-case spelling of Shutdown.
        /// </summary>
        [Flags]
        public enum ThreadStates
        {
            Unstarted = 0,
            Starting = 0x1,
            Running = 0x2,
            Stopping = 0x4,
            ReadyForShutdown = 0x8,
            Shutdown = 0x10,
            STOPPED = Shutdown,
            Error = 0x100,
            NON_RECOVERABLE_BIT = 0x200
        }

        /// <summary>
        /// Handed to ThreadableWait.Work: which of the handles added with AddWaitHandle woke the
        /// thread.
        /// </summary>
        public class WorkContextInfo
        {
            public WorkContextInfo(int satisfyingIdentifier, WaitHandle satisfyingHandle)
            {
                SatisfyingIdentifier = satisfyingIdentifier;
                SatisfyingHandle = satisfyingHandle;
            }

            /// <summary>
            /// The identifier AddWaitHandle returned for the signalled handle.
            /// </summary>
            public int SatisfyingIdentifier { get; private set; }

            public WaitHandle SatisfyingHandle { get; private set; }
        }

        private const int LaunchWaitMilliseconds = 10000;

        private readonly object _lock = new object();
        private readonly ManualResetEvent _doneEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _runningEvent = new ManualResetEvent(false);
        private readonly ThreadExceptionEventHandler _onThreadException;

        private Thread _thread;
        private string _threadName;
        private volatile bool _done;
        private volatile bool _isShutdown;
        private ThreadStates _threadState = ThreadStates.Unstarted;
        private Exception _threadException;
        private bool _disposed;

        public event ThreadStateChangeEvent ThreadStateChange;

        protected Threadable()
            : this(null)
        {
        }

        protected Threadable(ThreadExceptionEventHandler onThreadException)
        {
            _onThreadException = onThreadException;
            _threadName = GetType().Name;
        }

        /// <summary>
        /// The exception handler given to the constructor, for handing on to helper threads.
        /// </summary>
        protected ThreadExceptionEventHandler BaseOnThreadExceptionCallback
        {
            get { return _onThreadException; }
        }

        public virtual string ThreadName
        {
            get { return _threadName; }
            set { _threadName = value; }
        }

        public ThreadStates ThreadState
        {
            get { return _threadState; }
            set
            {
                _threadState = value;
                ThreadStateChangeEvent handler = ThreadStateChange;
                if (handler != null)
                {
                    handler(this, value, null);
                }
            }
        }

        /// <summary>
        /// Setting an exception reports it to the handler given to the constructor.
        /// </summary>
        public Exception ThreadException
        {
            get { return _threadException; }
            set
            {
                _threadException = value;
                if (value != null && _onThreadException != null)
                {
                    try
                    {
                        _onThreadException(this, new ThreadExceptionEventArgs(value));
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("Threadable {0}: exception handler failed: {1}", ThreadName, e);
                    }
                }
            }
        }

        /// <summary>
        /// Set to ask the thread to end.
        /// </summary>
        public bool Done
        {
            get { return _done; }
            set
            {
                _done = value;
                if (value)
                {
                    _doneEvent.Set();
                }
                else
                {
                    _doneEvent.Reset();
                }
            }
        }

        /// <summary>
        /// Signalled while Done is set.
        /// </summary>
        protected WaitHandle DoneHandle
        {
            get { return _doneEvent; }
        }

        /// <summary>
        /// True once the thread has ended, or when Done is set and no thread runs.
        /// </summary>
        public bool IsShutdown
        {
            get
            {
                Thread thread = _thread;
                return _isShutdown || (_done && (thread == null || !thread.IsAlive));
            }
        }

        public bool IsRunning
        {
            get
            {
                Thread thread = _thread;
                return thread != null && thread.IsAlive;
            }
        }

        public void LaunchThread(ApartmentState apartmentState)
        {
            LaunchThread(ThreadName, apartmentState, true);
        }

        public void LaunchThread(string threadName, ApartmentState apartmentState)
        {
            LaunchThread(threadName, apartmentState, true);
        }

        /// <summary>
        /// Starts the thread; with waitUntilRunning the call returns once Run has been entered.
        /// </summary>
        public void LaunchThread(string threadName, ApartmentState apartmentState, bool waitUntilRunning)
        {
            lock (_lock)
            {
                if (_thread != null && _thread.IsAlive)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(threadName))
                {
                    ThreadName = threadName;
                }
                Done = false;
                _isShutdown = false;
                _runningEvent.Reset();
                _thread = new Thread(ThreadProc) { IsBackground = true, Name = threadName ?? GetType().Name };
                try
                {
                    _thread.SetApartmentState(apartmentState);
                }
                catch (PlatformNotSupportedException)
                {
                    // Apartments exist on Windows only.
                }
                ThreadState = ThreadStates.Starting;
                _thread.Start();
            }
            if (waitUntilRunning)
            {
                _runningEvent.WaitOne(LaunchWaitMilliseconds);
            }
        }

        private void ThreadProc()
        {
            try
            {
                ThreadState = ThreadStates.Running;
                _runningEvent.Set();
                Run();
            }
            catch (Exception e)
            {
                ThreadState = ThreadState | ThreadStates.Error;
                ThreadException = e;
            }
            finally
            {
                _runningEvent.Set();
                try
                {
                    ThreadShuttingDown();
                }
                catch (Exception e)
                {
                    ThreadException = e;
                }
                ThreadState = ThreadStates.Shutdown | (ThreadState & (ThreadStates.Error | ThreadStates.NON_RECOVERABLE_BIT));
                _isShutdown = true;
            }
        }

        /// <summary>
        /// The body of the thread.
        /// </summary>
        protected abstract void Run();

        /// <summary>
        /// Called on the thread after Run returns.
        /// </summary>
        protected virtual void ThreadShuttingDown()
        {
            ThreadState = ThreadStates.Stopping | (ThreadState & (ThreadStates.Error | ThreadStates.NON_RECOVERABLE_BIT));
        }

        /// <summary>
        /// Waits for the thread to end; true when it did within the time.
        /// </summary>
        public bool WaitForShutdown(int millisecondsTimeout)
        {
            Thread thread = _thread;
            return thread == null || thread == Thread.CurrentThread || thread.Join(millisecondsTimeout);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Done = true;
            if (disposing)
            {
                WaitForShutdown(LaunchWaitMilliseconds);
            }
        }
    }
}
