/*
 * Timer condition values: None is 0, Up is 1 and Down is 2.
 */
namespace Garrezo.Objects
{
    public enum TimerCondition
    {
        None,
        Up,
        Down
    }
}
