using System;
using System.Linq;
using System.Threading;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    public class EvralixCirc<T> : IDisposable
    {
        T[] cDataBuffer;
        readonly uint cItemsPerChunk;
        readonly uint cBufferSize;
        readonly uint cSemMaxChunk;
        readonly EventWaitHandle cAbortEvent;
        public readonly Guid Id = Guid.NewGuid();
        const int cSuccess = 0;
        const int cAborted = 1;
        /// <summary>
        /// cDataSemaphore is released when a chunk is written and the buffer is
        /// not busy.
        /// Threads waiting to read data from the buffer, will wait on this semaphore, along
        /// with the abort event.
        /// </summary>
        Semaphore cDataSemaphore;

        /// <summary>
        /// cQueryWaitEvent is a manual reset event that is set when the buffer is not empty.
        /// Threads querying the buffer state, will wait on this event.
        /// </summary>
        ManualResetEvent cQueryWaitEvent;

        /// <summary>
        /// cFreeSemaphore is released when a chunk is read, indicating 
        /// that it is free
        /// </summary>
        Semaphore cFreeSemaphore;

        ManualResetEvent cAbortDataWaitEvent;

        CircState cCircleState;
        readonly Object SemLocker = new Object();

        uint cWriteIndex;
        /// <summary>
        /// Despite the name, this holds the free items left in the chunk the writer currently owns,
        /// not a number of chunks. It is zero when the writer stands on a chunk boundary.
        /// </summary>
        uint cFreeChunks;
        uint cReadIndex;
        /// <summary>
        /// This holds the items the reader has claimed but not yet consumed. It grows by a whole
        /// chunk for each data semaphore count taken.
        /// </summary>
        uint cReadCount;

        /// <summary>
        /// Number of items written to the circle
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public uint TotalItemsWritten
        {
            get; private set;
        }
        /// <summary>
        /// Number of items read from the circle (needed for Peekers)
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public uint TotalItemsRead
        {
            get; private set;
        }
        readonly Type cThisType;
        /// <summary>
        /// Type of the datatype used by the circle
        /// </summary>
        public Type TypeOf
        {
            get
            {
                return cThisType;
            }
        }

        bool bChkCirc;

        public const uint CircleMaxItem = 16777216u;
        public const uint CircleMaxChunk = 65535u;

        public EvralixCirc(uint itemsPerChunk, uint totalItems, EventWaitHandle abortEvent = null)
        {
            // maximum buffer count
            if (totalItems > CircleMaxItem)
            {
                throw new EVRALIX.Common.DacssExceptionInvalidParameter(nameof(totalItems), nameof(CircleMaxItem));
            }
            if (itemsPerChunk < 1 || itemsPerChunk > totalItems)
            {
                throw new EVRALIX.Common.DacssExceptionInvalidParameter(nameof(itemsPerChunk), nameof(totalItems));
            }
            // Round the capacity down to whole chunks. For example, itemsPerChunk 100 and
            // totalItems 1050 give 10 chunks, and the buffer is rebuilt below as 1000 items. The
            // leftover 50 are dropped, so every index wraps on a chunk boundary.
            totalItems /= itemsPerChunk;
            if (totalItems > CircleMaxChunk)
            {
                throw new EVRALIX.Common.DacssExceptionInvalidParameter(nameof(itemsPerChunk), nameof(CircleMaxChunk));
            }
            // cSemMaxChunk is the chunk count. Both semaphores are capped at it, and Read and
            // Reset check released counts against it.
            uint cSemAllChunks = cSemMaxChunk = totalItems;
            totalItems *= itemsPerChunk;
            cItemsPerChunk = itemsPerChunk;
            cBufferSize = totalItems;
            cFreeChunks = 0;
            cThisType = typeof(T);
            cDataBuffer = new T[totalItems];
            cAbortEvent = abortEvent;
            // The data semaphore counts chunks that are filled but not yet claimed by a reader, so
            // it starts at zero.
            cDataSemaphore = new Semaphore(0, (int)cSemAllChunks);
            // The free semaphore counts chunks the writer may still fill, so it starts full.
            cFreeSemaphore = new Semaphore((int)cSemAllChunks, (int)cSemAllChunks);
            cAbortDataWaitEvent = new ManualResetEvent(false);
            cQueryWaitEvent = new ManualResetEvent(false);
            TotalItemsWritten = 0;
            TotalItemsRead = 0;
            cReadCount = cReadIndex = cWriteIndex = 0;
            cCircleState = CircState.CircleNormal;
        }

        /// <summary>
        /// Number of items in buffer.
        /// </summary>
        public uint Count
        {
            get
            {
                lock (SemLocker)
                {
                    // This is the item distance from the read index to the write index, modulo the
                    // buffer size. For example, with a buffer of 1000, a write index of 50 and a
                    // read index of 950, the count is 100. Equal indices are an empty or a full
                    // buffer, which IsEmpty tells apart.
                    if (cWriteIndex == cReadIndex && !IsEmpty)
                        return cBufferSize;
                    return (cBufferSize + cWriteIndex - cReadIndex) % cBufferSize;
                }
            }
        }

        /// <summary>
        /// True if all items have been read.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                lock (SemLocker)
                {
                    // The write index also comes round to the read index when the writer fills
                    // every chunk; those chunks are then claimed by the reader or still counted
                    // by the data semaphore, which is taken and given back to look.
                    if (cWriteIndex != cReadIndex || cReadCount != 0)
                        return false;
                    bool b = cDataSemaphore.WaitOne(0);
                    if (b)
                        cDataSemaphore.Release();
                    return !b;
                }
            }
        }

        /// <summary>
        /// Write item to the circle
        /// </summary>
        /// <param name="item"></param>
        /// <param name="waitInMsecs">Number of milliseconds to wait for space. -1 to wait indefinitely</param>
        /// <returns></returns>
        public PhysioTelError Write(T item, int waitInMsecs = -1)
        {
            PhysioTelError result = PhysioTelError.None;

            // This comparison treats CircleFlush and every state ordered after it as closed to
            // writers.
            if (cCircleState >= CircState.CircleFlush)
            {
                EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Cannot write to circle when flushing or done", cCircleState);
                return PhysioTelError.ERR_CIRC_BAD_OPERATION;
            }

            // This is counted before the wait, so the total includes an item whose write then
            // times out or is aborted.
            ++TotalItemsWritten;

            // wait for buffer to become available
            if (cFreeChunks == 0)
            {
                WaitHandle[] waitHandles = cAbortEvent != null ?
                    new WaitHandle[] { cFreeSemaphore, cAbortEvent } :
                    new WaitHandle[] { cFreeSemaphore };

                // The index returned by WaitAny is the position in the array, so abort maps to 1
                // only when the abort event is present.
                switch (WaitHandle.WaitAny(waitHandles, waitInMsecs))
                {
                    case WaitHandle.WaitTimeout:
                        return PhysioTelError.ERR_CIRC_WRITE_TIMEOUT;

                    case cSuccess:
                        break;

                    case cAborted:
                        return PhysioTelError.ERR_CIRC_USER_ABORT;

                    default:
                        return PhysioTelError.ERR_WHOOPS;
                }
                cFreeChunks += cItemsPerChunk;
            }

            // two caller threads cannot be here simultaneously, but one caller thread and could be as we want to release the waiter
            {
                // always write the next item
                cDataBuffer[cWriteIndex] = item;

                --cFreeChunks;
                // when chunk is full
                if (++cWriteIndex % cItemsPerChunk == 0)
                {
                    // block access
                    lock (SemLocker)
                    {
                        // chunk is full, so free it up for waiter
                        int prevCount;
                        prevCount = cDataSemaphore.Release();
                        // anyone asking will see circle has data
                        if (!cQueryWaitEvent.Set())
                        {
                            EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Couldn't set query event");
                            return PhysioTelError.ERR_CIRC_BAD_OPERATION;
                        }
                    }

                    // The write index is wrapped after the modulo test, so the test sees
                    // cBufferSize on the final chunk, which is a chunk multiple.
                    cWriteIndex %= cBufferSize;
                    result = CheckAbortEvent();
                }
            }

            return result;
        }

        /// <summary>
        /// Flush all remaining samples in the buffer
        /// </summary>
        /// <returns></returns>

        public PhysioTelError Flush()
        {
            PhysioTelError result = PhysioTelError.None;

            if (cCircleState == CircState.CircleDone)
            {
                EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Cannot flush done circle");
                return PhysioTelError.ERR_CIRC_BAD_OPERATION;
            }

            lock (SemLocker)
            {
                cCircleState = CircState.CircleFlush;

                // With no free items, the writer has either never started a chunk or has just
                // published one, so nothing partial is left to release.
                if (cFreeChunks == 0)
                {
                    // no free items, so the writer must stand on a chunk boundary
                    if (cWriteIndex % cItemsPerChunk != 0)
                    {
                        // assert

                        string assertMsg = $"Flushing {cWriteIndex} items cannot be mod {cItemsPerChunk}";
                        EVRALIX.Common.Logging.SystemLogger.Instance.LogFatal(assertMsg);
                        throw new EVRALIX.Common.DacssExceptionInvalidCondition(assertMsg);
                    }
                }
                else
                {
                    try
                    { // there are unused items in the current chunk, so give us one to flush out the last of these
                        // This one extra data count lets a reader take the partial chunk.
                        // DrainQuerySem then trims the count down to the items actually written.
                        cDataSemaphore.Release();
                    }
                    catch (SemaphoreFullException e)
                    {
                        EVRALIX.Common.Logging.SystemLogger.Instance.LogWarning("Release of datasemaphore raising:",e);
                        result = PhysioTelError.None; // Don't know (but suspect) that semaphore raises exception when there
                                                        // are now more available chunks than the maximum
                    }
                    catch (Exception e)
                    {
                        EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Release of datasemaphore raising:",e);
                        return PhysioTelError.ERR_WHOOPS;
                    }

                    // ignore nr of flushed items
                }

                // set query event, as we know the circle is not empty
                if (cQueryWaitEvent == null || !cQueryWaitEvent.Set())
                {
                    EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Couldn't set query event");
                    return PhysioTelError.ERR_CIRC_BAD_OPERATION;
                }

                // allow any waiters to pass through
                if (cAbortDataWaitEvent == null || !cAbortDataWaitEvent.Set())
                {
                    EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Couldn't set read abort event");
                    result = PhysioTelError.ERR_CIRC_BAD_OPERATION;
                }
            }
            return result;
        }

        /// <summary>
        /// Read item from circle
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public PhysioTelError Read(out T item)
        {
            // wait until circle has data
            PhysioTelError result = WaitForData(out item);
            if (result != PhysioTelError.None)
                return result;

            // precondition: data is ready

            --cReadCount;
            ++cReadIndex;
            // when chunk is empty
            if (cReadCount == 0)
            {
                // block access whilst checking availability 
                lock (SemLocker)
                {
                    // one less waiter waiting on DataSem
                    bool b = cDataSemaphore.WaitOne(0);
                    if (b)
                    {
                        cDataSemaphore.Release();
                    }
                    else
                    {
                        // reset query event, as circle is empty
                        if (!cQueryWaitEvent.Reset())
                        {
                            EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo("Couldn't set query event");
                            result = PhysioTelError.ERR_CIRC_BAD_OPERATION;
                        }
                    }
                }
                if (result != PhysioTelError.None)
                    return result;
            }

            // Each whole chunk passed by the read index is given back to the writer through the
            // free semaphore.
            if (cReadIndex % cItemsPerChunk == 0)
            {
                int prevCount = cFreeSemaphore.Release();
                if ((uint)prevCount > cSemMaxChunk)
                {
                    EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo("Semaphore release returns {0} > {1}", prevCount);

                    if ((uint)prevCount > cSemMaxChunk)
                    {
                        string assertMsg = $"Semaphore count {prevCount} > {cSemMaxChunk}";
                        EVRALIX.Common.Logging.SystemLogger.Instance.LogFatal(assertMsg);
                        throw new EVRALIX.Common.DacssExceptionInvalidCondition(assertMsg);
                    }
                }
                // The read index wraps only on a chunk boundary. This is valid because cBufferSize
                // is a whole number of chunks.
                cReadIndex %= cBufferSize;

                result = CheckAbortEvent();
            }
            if (result == PhysioTelError.None)
            {
                ++TotalItemsRead;
            }
            return result;
        }

        /// <summary>
        /// Inspect the next item that would be read
        /// </summary>
        /// <param name="nextItem"></param>
        /// <returns></returns>
        public PhysioTelError Peek(out uint numAvailableItems, out T nextItem)
        {
            nextItem = default(T);
            numAvailableItems = 0;
            PhysioTelError result = CheckAbortEvent();
            if (result == PhysioTelError.None)
            {
                result = WaitForData(out nextItem, true);
                // This reports items in chunks already claimed by the reader, not items written
                // since.
                numAvailableItems = cReadCount;
            }
            return result;
        }

        /// <summary>
        /// Reset circularity
        /// </summary>
        /// <returns></returns>
        public PhysioTelError Reset()
        {
            // This waits without a timeout on an event that only Flush sets, so Reset blocks until
            // the circle has been flushed.
            bool b = cAbortDataWaitEvent.WaitOne();
            if (!b)
                return PhysioTelError.ERR_NO_SIGNAL;

            cAbortDataWaitEvent.Reset();
            cQueryWaitEvent.Reset();
            // drain the datasem
            while (b)
            {
                b = cDataSemaphore.WaitOne(0);
                if (!b)
                {
                    EVRALIX.Common.Logging.SystemLogger.Instance.LogTrace("TODO: set all waiters and queries");
                }
            }
            int prevCount;

            // Release the 'remaining chunks' semaphore count - this assumes that the queue is
            // able to hold an integer number of chunks

            try
            {
                // A single release reveals the current free count. If the count is already at its
                // maximum, the release throws instead. That case is tolerated only for one-item
                // chunks, where the count is treated as already full.
                prevCount = cFreeSemaphore.Release();
            }
            catch (SemaphoreFullException e)
            {
                EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo("SemaphoreFullE : on first release of cFreeSemaphore", e);
                if (cItemsPerChunk == 1)
                    prevCount = (int)cSemMaxChunk;
                else
                {
                    EVRALIX.Common.Logging.SystemLogger.Instance.LogFatal("Unknown SemaphoreFullE : {0}", cItemsPerChunk);
                    throw;
                }
            }

            // This tops the count up to the maximum. For example, with 10 chunks and prevCount 3,
            // one release gives 4, and releasing 10 - 3 - 1 = 6 more gives 10.
            int prevCountExpected = (int)cSemMaxChunk - prevCount - 1;
            if (prevCountExpected > 0)
            {
                prevCount = cFreeSemaphore.Release(prevCountExpected);
                EVRALIX.Common.Logging.SystemLogger.Instance.LogTrace("TODO: Release free semaphore {0} times", prevCount);
            }

            // Taking one count and releasing it again must return max - 1. This proves the
            // semaphore is exactly full.
            if (!cFreeSemaphore.WaitOne(0))
            {
                EVRALIX.Common.Logging.SystemLogger.Instance.LogFatal("Free semaphore not sufficiently released");
                throw new EVRALIX.Common.DacssExceptionInvalidCondition("Free semaphore not sufficiently released");
            }
            prevCount = cFreeSemaphore.Release();// restore the semaphore
            if (prevCount != cSemMaxChunk - 1)
            {
                var assertMsg = $"Last release in Reset returns {prevCount} should be {cSemMaxChunk}";
                EVRALIX.Common.Logging.SystemLogger.Instance.LogFatal(assertMsg);
                throw new EVRALIX.Common.DacssExceptionInvalidCondition(assertMsg);
            }
            cReadCount = cReadIndex = cWriteIndex = 0;
            cFreeChunks = 0;
            cCircleState = CircState.CircleNormal;
            TotalItemsWritten = TotalItemsRead = 0;
            return PhysioTelError.None;
        }

        /// <summary>
        /// Destroy the circle
        /// </summary>
        /// <returns></returns>
        public PhysioTelError Destroy()
        {
            try
            {
                // The handles are nulled after disposal, so a second call skips them.
                if (cAbortDataWaitEvent != null)
                    cAbortDataWaitEvent.Dispose();
                cAbortDataWaitEvent = null;
                if (cQueryWaitEvent != null)
                    cQueryWaitEvent.Dispose();
                cQueryWaitEvent = null;
                if (cFreeSemaphore != null)
                    cFreeSemaphore.Dispose();
                cFreeSemaphore = null;
                if (cDataSemaphore != null)
                    cDataSemaphore.Dispose();
                cDataSemaphore = null;
                cDataBuffer = null;
                return PhysioTelError.None;
            }
            catch (Exception e)
            {
                EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Exception {0} on destroy", e);
                return PhysioTelError.ERR_CIRC_BAD_OPERATION;
            }
        }

        /// <summary>
        /// The caller receives the live event. It is set when data is published or flushed, and
        /// reset when a reader drains the last pending chunk.
        /// </summary>
        public PhysioTelError QueryWaitSem(out ManualResetEvent dataEvent)
        {
            dataEvent = cQueryWaitEvent;
            return PhysioTelError.None;
        }


        PhysioTelError DrainQuerySem(WaitHandle[] waitHandle)
        {
            // we only catch one semaphore waitHandle
            uint chunksToFlush = 0;

            // prerequisites

            if (!waitHandle.Any(hdl => hdl != null))
            {
                EVRALIX.Common.Logging.SystemLogger.Instance.LogError("DrainQuerySem requires some arguments");
                return PhysioTelError.ERR_CIRC_BAD_OPERATION;
            }

            try
            {
                // The lock is held while draining, so Write cannot release a chunk between the
                // drain and the flush adjustment.
                lock (SemLocker)
                {
                    int ret;
                    // remove all the query waiters
                    do
                    {
                        // A zero timeout takes every data count that is already pending without
                        // blocking. Index 0 is always the data semaphore and index 1 is the abort
                        // event, matching cSuccess and cAborted.
                        ret = WaitHandle.WaitAny(waitHandle, 0);
                        switch (ret)
                        {
                            case WaitHandle.WaitTimeout: break;//  no waiters anymore

                            case cSuccess: // have a waiter
                                ++chunksToFlush;
                                break;

                            case cAborted: return PhysioTelError.ERR_CIRC_USER_ABORT;

                            default:
                                EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Unknown return {0} on queryWaitSem reset");
                                return PhysioTelError.ERR_CIRC_BAD_OPERATION;
                        }
                    } while (ret != WaitHandle.WaitTimeout);
                    // always inc readcount by chunksize as, even at flush,  
                    // else the readercount variable is different from the number
                    // of available items in the buffer (makes sense tho)
                    cReadCount += (cItemsPerChunk * chunksToFlush);

                    if (cCircleState == CircState.CircleFlush)
                    {
                        // check the complete circle
                        uint chunksRemaining = cFreeChunks % cItemsPerChunk;
                        // if done, we persist the reader count & move writer there
                        // and the number of items present will become a plausible total
                        if (cFreeChunks >= cItemsPerChunk)
                        {
                            var assertMsg = $"TODO, cWriteCount {cFreeChunks} >= cItemsPerChunk {cItemsPerChunk} ";
                            EVRALIX.Common.Logging.SystemLogger.Instance.LogFatal(assertMsg);
                            throw new EVRALIX.Common.DacssExceptionInvalidCondition(assertMsg);
                        }
                        cReadCount -= chunksRemaining;

                        // Mark this circle as done. Readers won't be affected
                        cCircleState = CircState.CircleDone;
                    }
                }
                return PhysioTelError.None;
            }
            catch (Exception e)
            {
                EVRALIX.Common.Logging.SystemLogger.Instance.LogError("Reading data semaphore", e);
                return PhysioTelError.ERR_CIRC_BAD_OPERATION;
            }
        }
        PhysioTelError WaitForData(out T data, bool peeking = false)
        {
            data = default(T);
            PhysioTelError result = PhysioTelError.None;

            if (cReadCount == 0)
            {
                if (cCircleState < CircState.CircleDone)
                {
                    // the data semaphore tells us when buffer is not busy, but also
                    // will report the chunks which have been flushed in the
                    // event that this circle is being flushed
                    WaitHandle[] waitHandle = cAbortEvent != null ?
                        new WaitHandle[] { cDataSemaphore, cAbortEvent }
                        : new WaitHandle[] { cDataSemaphore };

                    result = DrainQuerySem(waitHandle);

                    if (result != PhysioTelError.None) return result;

                    if (cReadCount != 0)
                    {
                        data = cDataBuffer[cReadIndex];
                        return result;
                    }

                    // A peek never blocks. It returns None with cReadCount still zero when nothing
                    // is ready.
                    if( peeking) return PhysioTelError.None;

                    if (cCircleState == CircState.CircleDone)
                    {
                        EVRALIX.Common.Logging.SystemLogger.Instance.LogError("TODO : exception with no data and circle done");
                        return PhysioTelError.ERR_CIRC_BAD_READ_OPERATION;
                    }

                    // The wait is infinite, so this read returns only when a chunk is written or
                    // flushed, or when the abort event is signalled.
                    switch (WaitHandle.WaitAny(waitHandle, Timeout.Infinite))
                    {
                        case WaitHandle.WaitTimeout:
                            break;

                        case cSuccess:
                            cReadCount += cItemsPerChunk;
                            break;

                        case cAborted:
                            EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo("TODO: Exception exit on abort");
                            return PhysioTelError.ERR_CIRC_USER_ABORT;

                        default:
                            EVRALIX.Common.Logging.SystemLogger.Instance.LogError("TODO Exception on unknown error");
                            return PhysioTelError.ERR_CIRC_BAD_OPERATION;
                    }
                    // This drains again after waking, so chunks that arrived together are all
                    // credited in a single pass.
                    result = DrainQuerySem(waitHandle);

                    if (result != PhysioTelError.None) return result;
                }

                if (cReadCount == 0 && cCircleState >= CircState.CircleDone)
                {
                    // The error is logged only on the first empty read after the circle is done.
                    // Later calls return the error silently.
                    if( !bChkCirc) EVRALIX.Common.Logging.SystemLogger.Instance.LogError("WaitForData cReadCount == 0");
                    bChkCirc = true;
                    return PhysioTelError.ERR_CIRC_BAD_OPERATION;
                }
            }

            data = cDataBuffer[cReadIndex];

            return result;
        }

        PhysioTelError CheckAbortEvent()
        {
            var result = PhysioTelError.None;
            if (cAbortEvent != null)
            {
                // The event is polled with a zero timeout and is never reset here, so once it is
                // signalled every later check reports the abort.
                result = cAbortEvent.WaitOne(0) ? PhysioTelError.ERR_CIRC_USER_ABORT : PhysioTelError.None;
            }
            return result;
        }

        /// <summary>
        /// Implements IDisposable
        /// </summary>
        public void Dispose()
        {
            Destroy();
        }

    }
}
