/*
 * Identifies an algorithm by an integer id and an abbreviation.
 */
namespace Garrezo.Objects
{
    public interface IDravadexAlgorithm
    {
        string Abbreviation { get; }
        int Id { get; }
    }
}
