/*
 * Window chrome options: remove the system menu, or disable only Close.
 */
namespace Garrezo.UI
{
    public enum WindowMode
    {
        SystemMenuRemoved,
        OnlyCloseDisabled
    }
}
