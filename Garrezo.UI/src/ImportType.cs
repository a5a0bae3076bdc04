/*
 * Kinds of file import; Unknown is the zero default.
 */
namespace Garrezo.UI
{
    public enum ImportType
    {
        Unknown,
        Pro,
        ProRaw,
        Rvw,
        Art
    }
}
