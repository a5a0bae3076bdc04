/*
 * View-model contract that exposes an editable bin length and data percentage, the visible match
 * segments, and a hook for a handler to follow changes to those segments.
 */
using System;
using System.Collections.Generic;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public interface IAdvancedSearchViewModel
    {
        int BinLength { get; set; }
        int DataPercentage { get; set; }
        List<MatchResultSegment> GetVisibleSegments();
        void NotifyVisibleSegmentsChanged(EventHandler handler);
    }
}
