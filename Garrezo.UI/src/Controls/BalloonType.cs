/*
 * Kinds of balloon message: help, information, warning or error.
 */
namespace Garrezo.UI.Controls
{
    public enum BalloonType
    {
        Help,
        Information,
        Warning,
        Error
    }
}
