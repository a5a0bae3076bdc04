/*
 * Holds the mutable progress values for one search: nullable log-line and cycle range offsets, a
 * log line count, match start and end times, and several count and log-time dictionaries keyed by
 * Guid. It has no behaviour and no initialisers, so every dictionary stays null until a caller
 * assigns it.
 */
using System;
using System.Collections.Generic;
using Garrezo.AdvancedSearch.Models.DataAccess;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.Models.Engine
{
    public class SearchState
    {
        public int? MinLogLineRangeOffset { get; set; }
        public int? MaxLogLineRangeOffset { get; set; }

        public long NumLogLines { get; set; }
        public int? MinCycleRangeOffset { get; set; }
        public int? MaxCycleRangeOffset { get; set; }
        public SearchInput SearchInputWithMinCycleRangeOffset { get; set; }
        public SearchInput SearchInputWithMaxCycleRangeOffset { get; set; }
        public IDictionary<long, long> ChanCyclesCountDict { get; set; } 
        public IDictionary<Guid, long> SearchTypeBaseSearchDefRetreivedResultsCountDict { get; set; }
        public IDictionary<Guid, IList<long>> SearchTypeBaseSearchDefResultsLogTimesDict { get; set; } 
        /// <summary>
        /// Nested lookup that maps a Guid, then an int, then an EOperator, then an int to a long
        /// count.
        /// </summary>
        public IDictionary<Guid, IDictionary<int, IDictionary<EOperator, IDictionary<int, long>>>> SeriesRepCountDict { get; set; }
        public IDictionary<Guid, long> SeriesTypeBaseSearchDefRetreivedResultsCountDict { get; set; }
        public IDictionary<Guid, IList<long>> SeriesTypeBaseSearchDefResultsLogTimesDict { get; set; }

        public long MatchStartTime { get; set; }
        public long MatchEndTime { get; set; }
    }
}
