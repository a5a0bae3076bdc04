/*
 * Holds bin data for a report: each BinInfo keeps a value, percentage and data length, and
 * SearchBins pairs a list of them with a maximum bin index.
 */
using System.Collections.Generic;

namespace Garrezo.AdvancedSearch.Models.Report
{
    public class BinInfo
    {
        public int BinValue { get; set; }
        public double BinPercentage { get; set; }
        public long DataLength { get; set; }
    }

    public class SearchBins
    {
        public IList<BinInfo> Bins { get; }
        public int MaxBinIndex { get; }

        public SearchBins(int maxBinIndex, IList<BinInfo> bins)
        {
            Bins = bins;
            MaxBinIndex = maxBinIndex;
        }
    }
}
