using Garrezo.SamplingManager;

namespace Garrezo.UI.SamplingControl
{
    /// <summary>
    /// The standard error levels, on the sampling manager's severity scale (an event at WARNING or
    /// above raises the hardware notification flag).
    /// </summary>
    public static class StandardError
    {
        public static class StandardErrors
        {
            public const SamplingManagerSeverity WARNING = SamplingManagerSeverity.Warning;
        }
    }
}
