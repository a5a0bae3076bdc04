/*
 * Two timer completion actions: Alarm is 0 and ResetAutomatically is 1.
 */
namespace Garrezo.Objects
{
    public enum TimerActionOnCompletion
    {
        Alarm,
        ResetAutomatically
    }
}
