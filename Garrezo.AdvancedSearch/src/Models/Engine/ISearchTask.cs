/*
 * A runnable search with an id and a double progress value; stopping is only a request, and
 * completion raises TaskCompleted.
 */
using System;

namespace Garrezo.AdvancedSearch.Models.Engine
{
    public interface ISearchTask
    {
        Guid SearchId { get; }
        double Progress { get; }
        event EventHandler TaskCompleted;

        void RunSearch();

        void RequestStop();
    }
}
