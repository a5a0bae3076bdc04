/*
 * Acts as a stability gate on a stream of uint samples. AddPoint stores each sample in a
 * fixed-size ring and echoes it back only once the ring is full and the spread of the stored
 * values is within maxDelta; in every other case it returns the default.
 */
using System;
using System.Linq;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    public class DigitalHistoryBuffer
    {
        private readonly int _maxPoints;
        private readonly uint _maxDelta;
        private readonly uint _defaultValue;

        private readonly uint[] _vals;

        private int _nextPos;
        private int _numPts;

        public DigitalHistoryBuffer(int maxPoints, uint maxDelta, uint defaultValue)
        {
            if (maxPoints < 1)
                throw new ArgumentException("must be greater than 0", "maxPoints");

            _maxPoints = maxPoints;
            _maxDelta = maxDelta;
            _defaultValue = defaultValue;

            _vals = new uint[_maxPoints];
        }

        public uint AddPoint(uint x)
        {
            _numPts++;
            _vals[_nextPos] = x;
            _nextPos = (_nextPos + 1) % _maxPoints;

            if (_numPts < _maxPoints)
                return _defaultValue;

            // With 3 points and maxDelta 2, the inputs 5, 6, 7 return 7. A following 10 leaves the
            // window 6, 7, 10, with a spread of 4, so it returns the default.
            uint max = _vals.Max();
            uint min = _vals.Min();
            uint delta = max - min;
            uint res = delta <= _maxDelta ? x : _defaultValue;

            return res;
        }

        public void Reset()
        {
            // Old values stay in the array, but each is overwritten before the count reaches
            // _maxPoints again, so Max and Min never see them.
            _nextPos = 0;
            _numPts = 0;
        }
    }
}
