using System;
using System.Collections.Generic;

namespace EVRALIX.Common
{
    /// <summary>
    /// Mean and standard deviation of the last windowSize points added.
    /// </summary>
    public class StatisticsAccumulatorBase
    {
        private readonly Queue<Double> _window = new Queue<Double>();
        private readonly UInt32 _windowSize;
        private Double _sum;
        private Double _sumOfSquares;

        public StatisticsAccumulatorBase(UInt32 windowSize)
        {
            _windowSize = Math.Max(1u, windowSize);
        }

        /// <summary>Points in the window.</summary>
        public UInt32 Count
        {
            get { return (UInt32)_window.Count; }
        }

        public void AddPoint(Double x)
        {
            _window.Enqueue(x);
            _sum += x;
            _sumOfSquares += x * x;
            if (_window.Count > _windowSize)
            {
                Double old = _window.Dequeue();
                _sum -= old;
                _sumOfSquares -= old * old;
            }
        }

        /// <summary>Mean of the window; 0 when empty.</summary>
        public Double GetMean()
        {
            return _window.Count == 0 ? 0.0 : _sum / _window.Count;
        }

        /// <summary>Sample standard deviation of the window; 0 with fewer than two points.</summary>
        public Double GetStandardDeviation()
        {
            int n = _window.Count;
            if (n < 2)
            {
                return 0.0;
            }
            Double variance = (_sumOfSquares - _sum * _sum / n) / (n - 1);
            return variance > 0 ? Math.Sqrt(variance) : 0.0;
        }

        public void Reset()
        {
            _window.Clear();
            _sum = 0;
            _sumOfSquares = 0;
        }
    }
}
