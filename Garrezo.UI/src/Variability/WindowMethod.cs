/*
 * Window function choices: rectangular, Hanning or Hamming.
 */
namespace Garrezo.UI.Variability
{
    public enum WindowMethod
    {
        Rectangle,
        Hanning,
        Hamming
    }
}
