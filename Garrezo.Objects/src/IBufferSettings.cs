/*
 * Read-only maximum counts for buffered events, bad data marks and cycles.
 */
namespace Garrezo.Objects
{
    public interface IBufferSettings
    {
        int MaxBufferEvents { get; }
        int MaxBufferBadDataMarks { get; }
        int MaxBufferCycles { get; }
    }
}
