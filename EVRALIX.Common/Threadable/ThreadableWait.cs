using System;
using System.Collections.Generic;
using System.Threading;

namespace EVRALIX.Common
{
    /// <summary>
    /// A Threadable whose Run waits on a set of handles until Done is set, calling Work each time
    /// a handle added with AddWaitHandle is signalled.
    /// </summary>
    public abstract class ThreadableWait : Threadable
    {
        private readonly List<WaitHandle> _waitHandles = new List<WaitHandle>();

        protected ThreadableWait()
        {
        }

        protected ThreadableWait(ThreadExceptionEventHandler onThreadException)
            : base(onThreadException)
        {
        }

        /// <summary>
        /// Adds a handle to the set the loop waits on; returns the identifier Work sees in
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
        protected override void Run()
        {
            while (!Done)
            {
                WaitHandle[] handles;
                lock (_waitHandles)
                {
                    handles = new WaitHandle[_waitHandles.Count + 1];
                    handles[0] = DoneHandle;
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
    }
}
