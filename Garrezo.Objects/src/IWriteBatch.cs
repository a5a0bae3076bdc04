/*
 * Internal pair of calls that bracket the start and end of a batch of writes.
 */
namespace Garrezo.Objects
{
    internal interface IWriteBatch
    {
        void BeginWriting();
        void EndWriting();
    }
}
