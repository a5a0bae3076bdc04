/*
 * Mutable holder for search bounds: a full-range flag and dictionaries keyed by a long id holding
 * cycle ids, segment time ranges and log times.
 */
using Garrezo.AdvancedSearch.Interfaces;
using System.Collections.Generic;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public class SearchRange
    {
        public bool IsFullRange { get; set; }
        public IDictionary<long, IList<long>> ChannelCycleIds { get; set; }
        public IDictionary<long, IList<SegmentTime>> ChannelTimeRangesDict { get; set; }
        public IDictionary<long, IList<long>> ChanelLogTimesDict { get; set; }
    }
}
