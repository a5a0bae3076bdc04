namespace Garrezo.Objects
{
    /// <summary>
    /// The explicit values are fixed, so members must keep their numbers.
    /// </summary>
    public enum Mode
    {
        IdleMode = 0,
        ReplayMode = 1,
        AcquireMode = 2,
        StartAd = 3,
        ReviewMode = 4,
        // Used by the subject configuration (026): derived parameter flags are locked in these modes.
        Baseline = 5,
        Pause = 6
    }
}
