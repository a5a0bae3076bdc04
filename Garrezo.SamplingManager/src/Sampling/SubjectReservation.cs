/*
 * Holds one subject id and how many holders currently reserve it.
 */
namespace Sampling
{
    internal class SubjectReservation
    {
        public long Id;
        public uint ReferenceCount;
    }
}
