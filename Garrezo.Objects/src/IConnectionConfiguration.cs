/*
 * Holds a settable default timeout as an int, with unspecified units.
 */
namespace Garrezo.Objects
{
    public interface IConnectionConfiguration
    {
        int DefaultTimeout { get; set; }
    }
}
