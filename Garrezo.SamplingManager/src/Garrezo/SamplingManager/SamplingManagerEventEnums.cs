/*
 * Two enums classify sampling manager events by kind and by severity.
 */
namespace Garrezo.SamplingManager {
    public enum SamplingManagerEventType {
        General,
        Splunge
    }

    public enum SamplingManagerSeverity {
        None,
        Info,
        Warning,
        Error,
        Fatal,
        Notify
    }
}
