/*
 * Feeds float samples to the common accumulator multiplied by one million, and reads the mean back
 * either as stored or divided back down.
 */
using EVRALIX.Common;





namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor


{
    public class HdStatisticsAccumulator : EVRALIX.Common.StatisticsAccumulatorBase
        {
        private const double MicrosecondsPerSecond = 1e6;

        public HdStatisticsAccumulator(uint windowSize)
            : base(windowSize)
        {
        }

        public void AddPoint(float x)
        {
            // A sample of 0.0025 is stored as 2500.
            base.AddPoint(x * MicrosecondsPerSecond);
        }

        public double GetMeanMicroseconds()
        {
            return base.GetMean();
        }

        public float GetMeanSeconds()
        {
            return (float)(base.GetMean() / MicrosecondsPerSecond);
        }
    }
    }
