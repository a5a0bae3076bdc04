using System;

namespace EVRALIX.Common.Threadable
{
    /// <summary>
    /// States of a ThreadableWait thread. Flags: a final state may carry Error and
    /// NON_RECOVERABLE_BIT. STOPPED is the upper-case spelling of Shutdown.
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
}
