namespace Garrezo.Objects
{
    /// <summary>
    /// Position of each default sampling in the experiment's sampling list.
    /// </summary>
    public enum SamplingIndex
    {
        PCP = 0,
        First = 1,
        Second = 2
    }
}
