using System.Threading;

namespace EVRALIX.Common.Threadable
{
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
}
