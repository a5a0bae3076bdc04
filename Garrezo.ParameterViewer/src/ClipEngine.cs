/*
 * Keeps only the input values that lie within a closed range fixed at construction, copies each
 * kept value into a new object, and returns null rather than an empty list.
 */
using Garrezo.ParameterViewer.ViewModels;
using Garrezo.Logger;
using System.Collections.Generic;
using static Garrezo.ParameterViewer.P6DatabaseExtractor;
using System.Linq;

namespace Garrezo.ParameterViewer
{
    public class ClipEngine : ComputedParameterEngine
    {
        private readonly double _upperLimit;
        public double UpperLimit => _upperLimit;
        private readonly double _lowerLimit;
        public double LowerLimit => _lowerLimit;

        /// <summary>
        /// The order of the limits is not checked; if lowerLimit exceeds upperLimit, every value
        /// fails the range test and the result is null.
        /// </summary>
        public ClipEngine(double upperLimit, double lowerLimit)
        {
            _upperLimit = upperLimit;
            _lowerLimit = lowerLimit;
        }

        public override List<GarrezoParameterValue> ComputeResult(List<GarrezoParameterValue> inputValues)
        {
            // needs Input
            if (!inputValues.Any())
            {
                return null;
            }
            int goodData = 0;

            var results = new List<GarrezoParameterValue>();
            
            GarrezoLogger.InfoFormat("ClipEngine.ComputeResult clipping ({0}, {1})", _lowerLimit, _upperLimit);
            foreach (var inputValue in inputValues)
            {
                // Both limits are inclusive: with limits (0, 10), values 0 and 10 are kept and
                // 10.5 is dropped.
                if (inputValue.Value > UpperLimit || inputValue.Value < LowerLimit)
                {
                    continue;
                }
                var add = new GarrezoParameterValue();
                // The time segment is rebuilt from the same start and end, not shared with the
                // input.
                add.Time = new DataSegmentTime(inputValue.Time.Start, inputValue.Time.End);
                add.Value = inputValue.Value;
                results.Add(add);
                goodData++;
            }

            if (goodData == 0)
            {
                return null;
            }

            return results;
        }
    }
}
