/*
 * Reduces a stream of samples to one value for each window of outputRate × 50 samples. Samples go
 * in one at a time through ProcessBlock and wait in a queue. When the queue holds a full window,
 * AverageAndSmooth cuts it at the boundaries precomputed by Initialize. For each piece it keeps
 * the minimum real value, but only if enough of the piece is not NaN. Average then returns the
 * mean of the centre values of those sorted minima, and the queue is cleared for the next window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace Acquisition
{
    internal class MedianFilter
    {
        /// <summary>
        /// Window length in samples: each output needs outputRate × 50 input samples, so outputRate
        /// 2 gives 100.
        /// </summary>
        private readonly Int32 _outputRate;
        private readonly Int32 _samplesToAverage;
        /// <summary>
        /// Segment length from integer division; a 100-sample window with inputDataRate 10 gives
        /// 10, while an inputDataRate larger than the window gives 0, so no boundaries exist and
        /// every window yields NaN.
        /// </summary>
        private readonly Int32 _numberOfOutputValuesFor10ms;
        /// <summary>
        /// Minimum count of real samples a segment needs when segments hold at least twice this
        /// many samples.
        /// </summary>
        private readonly Int32 _numberOfDataPointsToAverage;
        /// <summary>
        /// Fraction of a segment that must be real for its minimum to be used when segments are
        /// shorter than that.
        /// </summary>
        private const Single HighPercentageForBaseline = 0.75f;
        /// <summary>
        /// One-based sample counts within a window at which a segment ends, in ascending order.
        /// </summary>
        private readonly List<Int32> _outputPoints = new List<Int32>();
        /// <summary>
        /// Samples of the window being filled; it persists between ProcessBlock calls, so a window
        /// can span several blocks.
        /// </summary>
        private readonly Queue<Single> _inputQueue = new Queue<Single> ();

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MedianFilter (Int32 outputRate, Int32 inputDataRate)
        {
            if (outputRate < 1)
            {
                var exception = new ArgumentOutOfRangeException ("outputRate", outputRate, String.Format ("Output rate must be greater than zero"));
                Log.Fatal (exception);
                throw exception;
            }

            if (inputDataRate < 1)
            {
                var exception = new ArgumentOutOfRangeException ("inputDataRate", inputDataRate, String.Format ("Input rate must be greater than zero"));
                Log.Fatal (exception);
                throw exception;
            }

            _outputRate = outputRate * 50;
            _samplesToAverage = inputDataRate;
            _numberOfOutputValuesFor10ms = _outputRate/_samplesToAverage;

            // Initialize reads the window length and segment length set just above, so it must
            // stay after them; it does not use _numberOfDataPointsToAverage.
            Initialize ();

            _numberOfDataPointsToAverage = 150; // This is generally be ~3 seconds of data, to be a consistent time size 

            Reset ();
        }

        /// <summary>
        /// Returns what the last sample of the array produced, so the result is NaN unless that
        /// sample completes a window; an empty array also gives NaN.
        /// </summary>
        public Double ProcessBlock (Single[] inputArray)
        {
            var outputValue = Double.NaN;

            foreach (var inputDataPoint in inputArray)
            {
                outputValue = AverageSample (inputDataPoint);
            }

            return outputValue;
        }

        // This method takes the data one sample at a time.
        private Double AverageSample (Single data)
        {
            var outputValue = Double.NaN;

            _inputQueue.Enqueue (data);

            // Once the queue reaches the window length the window is reduced and the queue
            // emptied, so each sample belongs to exactly one window.
            if (_inputQueue.Count >= _outputRate)
            {
                outputValue = AverageAndSmooth ();
                Reset ();
            }

            return outputValue;
        }

        private Double AverageAndSmooth ()
        {
            // With a nonzero segment length there is one slot per boundary in _outputPoints;
            // otherwise no boundary is ever hit and the single NaN makes Average return NaN.
            var inputData = _numberOfOutputValuesFor10ms > 0 ? new Single[_samplesToAverage] : new[] { Single.NaN };

            Int32 totalNumberOfSamples = 0, outputDataIndex = 0, numberOfRawFileValues = 0;
            // Running minimum of the real samples in the current segment; Single.MaxValue marks
            // that none has been seen yet.
            var valueToDuplicateIfNecessary = Single.MaxValue;
            foreach (var data in _inputQueue)
            {
                if (!Single.IsNaN (data))
                {
                    ++numberOfRawFileValues;

                    if (data < valueToDuplicateIfNecessary)
                    {
                        valueToDuplicateIfNecessary = data;
                    }
                }

                // Counted after the sample is handled, so the count is one-based and lines up with
                // the entries in _outputPoints.
                totalNumberOfSamples++;

                if (_outputPoints.Contains (totalNumberOfSamples))
                {
                    if (valueToDuplicateIfNecessary >= Single.MaxValue)
                    {
                        // A segment holding only NaN samples contributes NaN.
                        inputData[outputDataIndex] = Single.NaN;
                    }
                        // This is the case when the data comes in a lot quicker than 10 ms at a time.
                    else if (_numberOfOutputValuesFor10ms >= 2 * _numberOfDataPointsToAverage)
                    {
                        // If the time difference is great enough, ensure only real data is averaged together
                        if (numberOfRawFileValues < _numberOfDataPointsToAverage)
                        {
                            // With segments of 300 samples or more, fewer than 150 real samples
                            // discard the segment.
                            inputData[outputDataIndex] = Single.NaN;
                        }
                        else
                        {
                            inputData[outputDataIndex] = valueToDuplicateIfNecessary;
                        }
                    }
                        // In this case we have enough data.
                    else if (numberOfRawFileValues >= MedianFilter.HighPercentageForBaseline * _numberOfOutputValuesFor10ms)
                    {
                        // For shorter segments at least three quarters must be real; with
                        // 10-sample segments that means 8 or more, since 7 is below 7.5.
                        inputData[outputDataIndex] = valueToDuplicateIfNecessary;
                    }
                    else
                    {
                        inputData[outputDataIndex] = Single.NaN;
                    }

                    // Moves to the next slot and restarts the count and minimum for the next
                    // segment.
                    ++outputDataIndex;
                    numberOfRawFileValues = 0;
                    valueToDuplicateIfNecessary = Single.MaxValue;
                }
            }

            return Average (inputData);
        }

        // This method will compute the average for the incoming values. The values can contain
        // NaN. The average is computed excluding the NaN values.
        private static Double Average (IEnumerable<Single> inputArrayPlural)
        {
            // Stays NaN when every value is NaN or the input is empty.
            var average = Double.NaN;
            var inputArray = new List<Single> ();

            foreach (var data in inputArrayPlural)
            {
                if (!Single.IsNaN (data))
                {

                    inputArray.Add (data);
                }
            }

            if (inputArray.Count > 0)
            {
                if (inputArray.Count > 1)
                {
                    var inputArrayInOrder = inputArray.OrderBy (i => i).ToList ();
                    int middlePoint;
                    int startingPoint;

                    // The branches place startingPoint at or next to the centre; with 6 values
                    // both indexes are 2 and middlePoint is 2.
                    if ((inputArrayInOrder.Count % 2) == 0) // even number of data points
                    {
                        if ((((inputArrayInOrder.Count/2)%2) == 0))
                        {
                            middlePoint = (inputArrayInOrder.Count/2);
                            startingPoint = (inputArrayInOrder.Count/2) - 1;
                        }
                        else
                        {
                            middlePoint = (inputArrayInOrder.Count/2) - 1;
                            startingPoint = (inputArrayInOrder.Count/2) - 1;
                        }
                    }
                    else
                    {
                        if ((((inputArrayInOrder.Count/2)%2) == 0))
                        {
                            middlePoint = (inputArrayInOrder.Count/2) - 1;
                            startingPoint = (inputArrayInOrder.Count/2);
                        }
                        else
                        {
                            middlePoint = (inputArrayInOrder.Count/2);
                            startingPoint = (inputArrayInOrder.Count/2);
                        }
                    }

                    // Sums middlePoint values, starting at startingPoint and then alternating one
                    // place above and one below it; with 8 values, indexes 3, 4, 2 and 5 are
                    // summed and divided by 4, the mean of the middle half, and with 5 values only
                    // index 2, the median, is used.
                    var pointsOnEitherSideCounter = 0;
                    var deltaFromStartingPoint = 0;
                    var partialSum = 0.0f;
                    while (pointsOnEitherSideCounter < middlePoint)
                    {
                        partialSum += inputArrayInOrder[startingPoint + deltaFromStartingPoint];
                        ++pointsOnEitherSideCounter;
                        if (pointsOnEitherSideCounter >= middlePoint)
                        {
                            break;
                        }
                        if (deltaFromStartingPoint > 0)
                        {
                            partialSum += inputArrayInOrder[startingPoint - deltaFromStartingPoint];
                            ++pointsOnEitherSideCounter;
                        }
                        ++deltaFromStartingPoint;
                    }

                    average = partialSum/middlePoint;
                }
                else
                {
                    // A single real value is returned unchanged.
                    average = inputArray[0];
                }
            }

            return average;
        }

        private void Initialize ()
        {
            // Determine which packages should have data placed in them to compute the appropriate means for analysis
            var outputCounter = _numberOfOutputValuesFor10ms;
            var inputIndex = 1;

            // Divide our packages up into the appropriate number of pieces
            if (_numberOfOutputValuesFor10ms > 0)
            {
                // Adds multiples of the segment length while they fit, stopping after
                // inputDataRate − 1 of them; a window of 100 with segments of 10 gives 10, 20 and
                // so on up to 90.
                while (outputCounter <= _outputRate)
                {
                    _outputPoints.Add (outputCounter);
                    inputIndex++;
                    outputCounter = inputIndex*_numberOfOutputValuesFor10ms;

                    if (inputIndex == _samplesToAverage)
                    {
                        break;
                    }
                }

                // This ensures a value is at the end of the computations
                if (_numberOfOutputValuesFor10ms < _outputRate)
                {
                    // Closes the last segment at the window end, so samples left over by the
                    // integer division join it; window 100 with inputDataRate 7 gives 14 through
                    // 84, then 100.
                    _outputPoints.Add (_outputRate);
                }
            }
        }

        // This method is used to reset the internal structures after the average value has been computed.
        // for a set of input data.
        private void Reset ()
        {
            // Only the queue is cleared; _outputPoints stays fixed for the life of the object.
            _inputQueue.Clear ();
        }
    }
}
