#region USING_DIRECTIVES

using System.Collections.Generic;
using System.Linq;
using Garrezo.AdvancedSearch.Models.DomainModel;

#endregion

namespace Garrezo.AdvancedSearch.Models.Engine
{
    /// <summary>
    /// Container object for search inputs
    /// </summary>
    public class SearchInput
    {
        public int AlgoId { get; private set; }              // the Id used for the algorithm type
        public int AlgoIndex { get; private set; }           // the index of the algorithm instance in the ChannelInSearch collection
        public long ChannelId { get; private set; }          // the Id of the channel to search

        // the data for the search, in beats
        public IDictionary<int, float[]> BeatDataDict => _beatDataDict; // cycle-based, offset from beat to value array; one array of all value components

        // averages and standard deviations
        public IDictionary<int, float[]> AvgDataDict => _avgDataDict; // channel-based, offset to averages
        public IDictionary<int, float[]> StdDevDataDict => _stdDevDataDict; // channel-based, offset to standard deviations

        // combined search filters
        public IDictionary<System.Guid, IDictionary<int, bool>> SearchDataDict => _searchDataDict; // cycle-based, char guid mapped to offset mapped to result

        // search series
        public IDictionary<System.Guid, IDictionary<int, IDictionary<Models.DomainModel.EOperator, IDictionary<int, int>>>> SeriesDataDict => _seriesDataDict; // cycle-based, series guid mapped to series offset mapped to operator mapped to window offset mapped to window width

        // template cycles
        public IDictionary<System.Guid, IDictionary<int, bool>> TemplateDataDict => _templateDataDict; // cycle-based, template guid mapped to offset mapped to result

        // range calculations
        public int MinCycleRangeOffset
        {
            get
            {
                // int.MaxValue marks "no cycle data yet". If beats, filters, series and templates
                // are all empty, it is returned as is, so callers must check for it before using
                // the range.
                int minRngOffset = _beatDataDict.Count > 0 ? _beatDataDict.Keys.Min() : int.MaxValue;

                foreach (var guid in _searchDataDict.Keys)
                {
                    // Each filter dictionary must hold at least one offset, because Min() on an
                    // empty key set throws InvalidOperationException.
                    if (_searchDataDict[guid].Keys.Min() < minRngOffset)
                        minRngOffset = _searchDataDict[guid].Keys.Min();
                }

                // Series entries hold no offsets of their own here, so any series pulls the range
                // down to include offset 0. For example, a beat minimum of 5 becomes 0, while a
                // minimum of -3 stays -3.
                if (_seriesDataDict.Count > 0 && 0 < minRngOffset)
                    minRngOffset = 0;

                foreach (var guid in _templateDataDict.Keys)
                    if (_templateDataDict[guid].Keys.Min() < minRngOffset)
                        minRngOffset = _templateDataDict[guid].Keys.Min();

                return minRngOffset;
            }
        }
        public int MaxCycleRangeOffset
        {
            get
            {
                // int.MinValue marks "no cycle data yet" and is returned when every source is
                // empty.
                int maxRngOffset = _beatDataDict.Count > 0 ? _beatDataDict.Keys.Max() : int.MinValue;

                foreach (var guid in _searchDataDict.Keys)
                {
                    // Each filter dictionary must be non-empty, since Max() throws on no keys.
                    if (_searchDataDict[guid].Keys.Max() > maxRngOffset)
                        maxRngOffset = _searchDataDict[guid].Keys.Max();
                }

                // Mirrors the minimum: any series stretches the range up to at least 0. For
                // example, a beat maximum of -4 becomes 0.
                if (_seriesDataDict.Count > 0 && 0 > maxRngOffset)
                    maxRngOffset = 0;

                foreach (var guid in _templateDataDict.Keys)
                    if (_templateDataDict[guid].Keys.Max() > maxRngOffset)
                        maxRngOffset = _templateDataDict[guid].Keys.Max();

                return maxRngOffset;

            }
        }
        
        /// <summary>
        /// An empty set uses int.MaxValue so it never wins the Min. If both sets are empty,
        /// int.MaxValue is the result. For example, averages 2..9 and deviations 4..12 give 2.
        /// </summary>
        public int MinLogLineRangeOffset => System.Math.Min(_avgDataDict.Keys.Count > 0 ? _avgDataDict.Keys.Min() : int.MaxValue, _stdDevDataDict.Keys.Count > 0 ? _stdDevDataDict.Keys.Min() : int.MaxValue);
        /// <summary>
        /// An empty set uses int.MinValue so it never wins the Max. The same example gives 12; with
        /// both sets empty the result is int.MinValue.
        /// </summary>
        public int MaxLogLineRangeOffset => System.Math.Max(_avgDataDict.Keys.Count > 0 ? _avgDataDict.Keys.Max() : int.MinValue, _stdDevDataDict.Keys.Count > 0 ? _stdDevDataDict.Keys.Max() : int.MinValue);

        #region FIELDS

        /// <summary>
        /// The collections are readonly and exposed only by reference, so callers fill them in
        /// place and the range properties read their current contents on every call.
        /// </summary>
        private readonly IDictionary<int, float[]> _beatDataDict = new Dictionary<int, float[]>();
        private readonly IDictionary<int, float[]> _avgDataDict = new Dictionary<int, float[]>();
        private readonly IDictionary<int, float[]> _stdDevDataDict = new Dictionary<int, float[]>();
        private readonly IDictionary<System.Guid, IDictionary<int, bool>> _searchDataDict = new Dictionary<System.Guid, IDictionary<int, bool>>();
        private readonly IDictionary<System.Guid, IDictionary<int, IDictionary<Models.DomainModel.EOperator, IDictionary<int, int>>>> _seriesDataDict = new Dictionary<System.Guid, IDictionary<int, IDictionary<Models.DomainModel.EOperator, IDictionary<int, int>>>>();
        private readonly IDictionary<System.Guid, IDictionary<int, bool>> _templateDataDict = new Dictionary<System.Guid, IDictionary<int, bool>>();

        #endregion

        /// <summary>
        /// Creates a new input instance
        /// </summary>
        /// <param name="algoId">The algorithm id</param>
        /// <param name="algoIndex">The algorithm instance (in channel in search list) index</param>
        /// <param name="chanId">The channel id</param>
        public SearchInput(int algoId, int algoIndex, long chanId)
        {
            AlgoId = algoId;
            AlgoIndex = algoIndex;
            ChannelId = chanId;
        }
    }

    /// <summary>
    /// Container object for information associated with a search thread
    /// </summary>
    public class TaskInfo
    {
        public ISearchTask SearchTask { get; private set; }
        public System.Threading.Thread Thread { get; private set; }

        /// <summary>
        /// Holds the task together with the thread that runs it, so both can be looked up as one
        /// entry.
        /// </summary>
        public TaskInfo(ISearchTask searchTask, System.Threading.Thread thread)
        {
            SearchTask = searchTask;
            Thread = thread;
        }
    }
}
