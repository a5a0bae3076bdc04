/*
 * Method order with explicit values: Linear 0, Quadratic 1, Cubic 2.
 */
namespace Garrezo.UI.Variability
{
    public enum MethodOrder
    {
        Linear=0,
        Quadratic=1,
        Cubic=2
    }
}
