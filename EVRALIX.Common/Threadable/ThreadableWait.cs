using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using EVRALIX.Common.Threadable;

namespace EVRALIX.Common
{
    /// <summary>
    /// A worker thread that waits on a set of handles: LaunchThread starts the thread, which calls
    /// Run; the base Run waits until Done is set, calling Work each time a handle added with
    /// AddWaitHandle is signalled. ThreadShuttingDown is called when the thread leaves Run, then
    /// IsShutdown becomes true.
    /// </summary>
    public abstract class ThreadableWait : IThreadable, IDisposable
    {
        private const int LaunchWaitMilliseconds = 10000;

        private readonly object _lock = new object();
        private readonly List<WaitHandle> _waitHandles = new List<WaitHandle>();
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

        protected ThreadableWait()
            : this(null)
        {
        }

        protected ThreadableWait(ThreadExceptionEventHandler onThreadException)
        {
            _onThreadException = onThreadException;
            _threadName = GetType().Name;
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
                        Trace.TraceError("ThreadableWait {0}: exception handler failed: {1}", ThreadName, e);
                    }
                }
            }
        }

        /// <summary>
        /// Set to ask the thread to leave its wait loop.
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
            catch (ThreadAbortException e)
            {
                ThreadException = e;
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
        /// Adds a handle to the set the wait loop waits on; returns the identifier Work sees in
        /// WorkContextInfo.SatisfyingIdentifier when it is signalled.
        /// </summary>
        protected int AddWaitHandle(WaitHandle waitHandle)
        {
            if (waitHandle == null)
            {
                throw new ArgumentNullException("waitHandle");
            }
            lock (_waitHandles)
            {
                _waitHandles.Add(waitHandle);
                return _waitHandles.Count - 1;
            }
        }

        /// <summary>
        /// The wait loop: runs until Done, calling Work for each signalled handle.
        /// </summary>
        protected virtual void Run()
        {
            while (!Done)
            {
                WaitHandle[] handles;
                lock (_waitHandles)
                {
                    handles = new WaitHandle[_waitHandles.Count + 1];
                    handles[0] = _doneEvent;
                    _waitHandles.CopyTo(handles, 1);
                }
                int index = WaitHandle.WaitAny(handles);
                if (index == 0 || Done)
                {
                    break;
                }
                if (index == WaitHandle.WaitTimeout)
                {
                    continue;
                }
                Work(new WorkContextInfo(index - 1, handles[index]));
            }
        }

        protected virtual void Work(WorkContextInfo workContextInfo)
        {
        }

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
