namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Keeps a sliding window of four samples and their divided differences, and produces output
    /// values at times counted from the oldest retained sample.
    /// </summary>
    public class Interpolator
    {
        // These are the last four data points
        private float y0, y1, y2, y3;

        // The gaps between the oldest data points
        private float x1, x2;

        // The times spanned by two and three consecutive gaps
        private float d1, d2, d3;

        // Hold the divided differences
        private float BnX, BnX_1, BnX_2, BnX_3;
        private float prevSecondDiff, thirdDiff;

        /// <summary>
        /// When the middle gap of the window is wider than this, GetNext falls back to a straight
        /// line rather than the cubic.
        /// </summary>
        private readonly float MaxGap;

        // This is the time that the next data point is requires for
        private double interpolateTime;

        public float Gap3 { get; private set; }

        /// <summary>
        /// Settable while running so drift correction can change the output step; the change
        /// applies from the next GetNext call.
        /// </summary>
        public double SamplePeriod { get; set; }

        /// <summary>
        /// Set up the interpolator
        /// </summary>
        public Interpolator(float maxGap, double samplePeriod, float dx1, float y1, float dx2, float y2, float dx3, float y3) {
            this.MaxGap = maxGap;
            this.SamplePeriod = samplePeriod;

            interpolateTime = 0;

            // The next three data points the newest will go in the third position and
            // this simplifies the subtraction when you consider that your current point will be the last 
            // data point you received
            x1 = dx1;
            x2 = dx2;
            this.Gap3 = dx3;
            y0 = float.NaN;

            this.y1 = y1;
            this.y2 = y2;
            this.y3 = y3;

            // d1 spans the first two gaps, which is the time of y3 measured from the constructor's
            // origin. With gaps 0.1, 0.2, 0.3 this gives d1 0.3, d2 0.5, d3 0.6.
            d1 = (x1 + x2);
            d2 = (x2 + this.Gap3);
            d3 = (x1 + x2 + this.Gap3);

            //Divided differences
            // differences for T2
            BnX_2 = ((y2 - y1) / x2);
            // differences for T3
            BnX_1 = ((y3 - y2) / this.Gap3);

            // second differences
            BnX = (BnX_1 - BnX_2) / d2;
        }

        /// <summary>
        /// Update this next three values in this interpolator
        /// </summary>
        public void UpdateTable(float fltNewDx, float fltNewY) {
            if (float.IsNaN(fltNewDx))
                throw new System.Exception("New dx is Nan");

            // Output times are relative to the oldest sample, so dropping the oldest gap shifts
            // the pending time back by that gap. For example, 0.25 minus a dropped gap of 0.1
            // gives 0.15.
            interpolateTime -= x1;
            x1 = x2;

            x2 = Gap3;
            d1 = d2;

            y0 = y1;
            y1 = y2;
            y2 = y3;

            // A zero gap makes the slope below infinite or NaN, and the invalid value then passes
            // through every later difference.
            Gap3 = fltNewDx;
            y3 = fltNewY;

            d2 = (x2 + this.Gap3);
            d3 = (x1 + d2);

            BnX_3 = BnX_2;

            BnX_2 = BnX_1;
            BnX_1 = ((y3 - y2) / this.Gap3);

            prevSecondDiff = BnX;
            BnX = ((BnX_1 - BnX_2) / d2);

            // Together with BnX_3 and prevSecondDiff this completes the Newton coefficients for y0
            // to y3, which DividedDifference uses.
            thirdDiff = ((BnX - prevSecondDiff) / d3);
        }

        public float StraightLine(float fltInterpTime) {
            // This is the line through y1 with slope BnX_2, taken at time x1 on the same axis.
            float beta = y1 - (BnX_2 * x1);

            float result = BnX_2 * fltInterpTime + beta;

            return result;
        }

        /// <summary>
        /// This is an implementation of cubic interpolation
        /// using the divided difference algorithm
        /// </summary>
        public float DividedDifference(float fltInterpTime) {
            float time = fltInterpTime;
            float B2 = (time) * (time - x1);
            float B3 = B2 * (time - d1);

            // This is Newton's form of the cubic with nodes 0, x1 and d1. Until UpdateTable has
            // run once, y0 is NaN, so the result is NaN.
            float rValue = y0 + (time) * BnX_3 + (B2) * prevSecondDiff + (B3) * thirdDiff;

            return rValue;
        }

        public bool Ready() {
            // Output may be produced only up to the newest-but-one sample time, so the cubic is
            // never used to extrapolate past its last interior node.
            return (interpolateTime <= d1);
        }

        public float GetNext() {
            float returnValue;

            if (x2 > MaxGap) {
                returnValue = StraightLine((float)interpolateTime);
            } else {
                returnValue = DividedDifference((float)interpolateTime);
            }

            interpolateTime += SamplePeriod;

            return returnValue;
        }

        public double GetOffset() {
            // Gives the time still left before d1. The drift tracker uses it as its base time.
            return d1 - interpolateTime;
        }
    }
}
