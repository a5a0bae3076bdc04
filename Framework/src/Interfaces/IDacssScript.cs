namespace EVRALIX.ZALSAVIO.Common.Framework.Interfaces
{
    /// <summary>
    /// Implemented by script classes; Run receives the host so the script can log, sleep, read
    /// events and send commands.
    /// </summary>
    public interface IDacssScript
    {
        /// <summary>
        /// Start to run the script in a thread. 
        /// dacss is a passed in IDacss object.
        /// </summary>
        /// <param name="dacss"></param>
        void Run(IDacss dacss);
    }
}
