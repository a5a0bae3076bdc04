using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// This interface provided by dynamic assemblies (e.g. Framework/MatrixStatusComb-*.cs).
    /// </summary>
    public interface IMatrixStatus
    {
        /// <summary>
        /// Returns name of matrix.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Returns serial number.
        /// </summary>
        uint Serial { get; set; }
        /// <summary>
        /// Returns model number.
        /// </summary>
        uint Model { get; set; }

        /// <summary>
        /// Returns true if connected.
        /// </summary>
        bool IsConnected { get; set; }
        /// <summary>
        /// Returns connection id, or zero if not connected.
        /// </summary>
        uint ConnectionId { get; set; }
        /// <summary>
        /// Returns true if DACSS has collected matrix status.
        /// </summary>
        bool HaveStatus { get; set; }
        /// <summary>
        /// Returns SynchronizationStatus status.
        /// </summary>
        MatrixSynchronizationStatus SynchronizationStatus { get; set; }

        /// <summary>
        /// Clear machine states.
        /// </summary>
        void ResetMachineState();

        /// <summary>
        /// Provides a synchronization object that must be entered, when 
        /// context switching interactions between Upnp event call and GenMessage event call occur.
        /// Both methods use the call, and it is the respective class' responsibility to 
        /// perform a lock before using the method.
        /// Lock found in MatrixStatus.
        /// </summary>
        object SyncRoot { get; }


    }
}
