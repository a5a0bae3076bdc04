using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using System.Linq;

namespace EVRALIX.ZALSAVIO.Common.Framework.Interfaces
{
    /// <summary>
    /// Services a running script can call; SendCmdWaitRsp blocks the script thread until the
    /// response arrives.
    /// </summary>
    public interface IDacss
    {
        /// <summary>
        /// Returns true if an script is running.
        /// </summary>
        /// <returns></returns>
        bool IsScriptRunning();

        /// <summary>
        /// Display text in history window of Script.
        /// </summary>
        /// <param name="text"></param>
        void LogMsg(string text);

        /// <summary>
        /// Delay processing the script thread.
        /// </summary>
        /// <param name="msec"></param>
        void SleepMsec(uint msec);

        /// <summary>
        /// Purge the event queue.
        /// </summary>
        void ClearEventQueue();

        /// <summary>
        /// Return next event from the event queue (or null if queue is empty).
        /// </summary>
        /// <returns></returns>
        MxMessage GetEventFromQueue();

        /// <summary>
        /// Send command to Transform, wait for, define, and return the "specific" MxResponseMessage.
        /// </summary>
        /// <param name="mxMsg"></param>
        /// <returns></returns>
        MxMessage SendCmdWaitRsp(MxMessage mxMsg);
    }
}
