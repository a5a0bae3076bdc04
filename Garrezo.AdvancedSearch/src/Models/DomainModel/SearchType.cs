/*
 * Kinds of search basis; CycleBased is 0 and the default, and Any is 3.
 */
namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum SearchType
    {
        CycleBased,
        LogBased,
        CycleAndLogBased,
        Any
    }
}
