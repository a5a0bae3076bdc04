using System.Runtime.InteropServices;

namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// One accepted match as the host draws it: its pixel span on the channel's display and the match's start
    /// time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SearchResultDisplay
    {
        public int StartPixel;

        public int EndPixel;

        public long StartTime;

        public SearchResultDisplay(int startPixel, int endPixel, long startTime)
        {
            StartPixel = startPixel;
            EndPixel = endPixel;
            StartTime = startTime;
        }
    }
}
