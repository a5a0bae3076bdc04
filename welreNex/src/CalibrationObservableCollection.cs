/*
 * Keeps calibrations ordered by Date as they are added, ignoring the requested index.
 */
using System.Collections.ObjectModel;

namespace welreNex
{
    public class CalibrationObservableCollection : ObservableCollection<Calibration>
    {
        protected override void InsertItem(int index, Calibration item)
        {
            //ObservableCollection에 insert하는 경우 자동으로 사용되는 메서드

            var lo = 0;
            var hi = Count;

            // Upper-bound binary search: equal dates go after existing ones, e.g. dates 1,3,3,5
            // plus 3 ends at index 3.
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (this[mid].Date.CompareTo(item.Date) > 0)
                {
                    hi = mid;
                }
                else
                {
                    lo = mid + 1;
                }
            }

            base.InsertItem(lo, item);
        }
    }
}
