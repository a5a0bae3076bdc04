/*
 * Two-state synchronization flag; UnKnown and Okay alias the same values.
 */
namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    public enum MatrixSynchronizationStatus
    {
        Unsynchronized = 0,
        Synchronized = 1,
        // Names 010 uses.
        UnKnown = Unsynchronized,
        Okay = Synchronized
    }
}
