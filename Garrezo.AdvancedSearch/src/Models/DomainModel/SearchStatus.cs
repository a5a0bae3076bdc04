/*
 * States of a search; Idle is 0 and therefore the default.
 */
namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum SearchStatus
    {
        Idle,
        Waiting,
        InProgress,
        Updating,
        Completed,
        Stopped
    }
}
