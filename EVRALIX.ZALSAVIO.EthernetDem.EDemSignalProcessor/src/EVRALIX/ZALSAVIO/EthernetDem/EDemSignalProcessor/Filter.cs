using System;
using System.Collections;
using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    /// <summary>
    /// Methods to implement a finite impulse response (FIR) filter.
    /// </summary>
    public class Filter
    {
        public const uint NumCoef = 101;
        public const uint DdtCoefSize = 2;
        
        private bool _enabled;

        #region Attributes
        /// <summary>
        /// Filter order. This is either 0, 10, or 100. Note that
        /// an implant will only actually have 50 usable coefficients.
        /// </summary>
        private uint _filterOrder;

        /// <summary>
        /// Filter kernel
        /// </summary>
        private float[] _coefs;

        /// <summary>
        /// List of packet values
        /// </summary>
        private ArrayList _vals;
        #endregion

        /// <summary>
        /// CTOR
        /// </summary>
        public Filter()
        {
        }

        /// <summary>
        /// Add a new value to the packet values list.  Drop any extra values that
        /// are no longer in use.
        /// </summary>
        /// <param name="x">Data point to add.</param>
        public void AddPoint(float x)
        {
            // The list holds at most filterOrder + 1 values, the most recent ones, as a sliding
            // window for Convolve.
            if (_vals.Count > _filterOrder)
            {
                _vals.RemoveAt(0);
            }
            _vals.Add(x);
        }

        /// <summary>
        /// See if there are enough elements in the packet values list
        /// to run the filter algorithm
        /// </summary>
        /// <returns>True if filter convolve call is ok.</returns>
        public bool Ready()
        {
            // True only once the window is full; Convolve reads filterOrder + 1 values and fails
            // on a shorter list.
            return (_vals.Count == (_filterOrder + 1));
        }

        /// <summary>
        /// Compute the Blackman windowed low pass FIR filter. Filter kernel
        /// length is N+1 where N = filter order
        /// </summary>
        /// <param name="sampFreq">Sampling frequency in Hz</param>
        /// <param name="cornFreq">Corner freq in Hz</param>
        /// <param name="shift">Shift in fractional seconds</param>
        /// <param name="kernelLength">Length of the kernel. Total number of taps.</param>
        private void ComputeCoeffs(float sampFreq, float cornFreq, double shift, int kernelLength)
        {
            // Blackman window
            double[] w = new double[101]; // Max size we could get
            // Half-kernel arrays of 51 entries limit kernelLength to 100 taps.
            double[] p = new double[51]; // Kernel taps
            double[] r = new double[51];
            double[] q = new double[51];
            double sum, qn, delta_ft, kernBw;
            int n;

            for (n = 0; n <= kernelLength; n++)
                w[n] = 0.42 - 0.5 * Math.Cos(2 * Math.PI * n / kernelLength) + 0.08 * Math.Cos(4 * Math.PI * n / kernelLength);

            // The shift moves the corner frequency by shift * sampFreq / kernelLength Hz.
            delta_ft = (cornFreq + shift * sampFreq / kernelLength);
            kernBw = 2 * delta_ft / sampFreq;
            kernelLength++;

            int nn, m, i, j, iQ;
            // For the order 30 set in SignalProcessor, kernelLength becomes 31 taps, so iQ = 16
            // and j = 1 (odd).
            iQ = (kernelLength + 1) >> 1;               // Number of non-zero taps
            m = iQ - 1;                     // make a copy - is consumed below
            nn = m;                         // make a copy - is consumed below
            j = kernelLength & 1;            // Odd number of taps?
            i = iQ - j;

            if (j != 0)           // Corner if tap is at 0
            {
                q[0] = kernBw;
                qn = 1;
            }
            else
                qn = 0.5;

            // Half that taps that are used to mirror the other half
            for (n = 0; n < i; n++)
            {
                r[n] = (n + qn) * Math.PI;
                p[n] = r[n] * kernBw;
            }

            // Compute the other half
            m = 0;
            for (n = j; n < iQ; n++)
            {
                q[n] = Math.Sin(p[m]) / r[m];
                m++;
            }
            m = 0;
            for (n = nn; n >= j; n--) { w[m] *= q[n]; m++; }
            for (n = 0; n < iQ; n++) { w[m] *= q[n]; m++; }

            // Normalize all the tasps
            sum = 0;
            // Normalising gives the taps a sum of 1, so a constant input passes at unit gain.
            for (n = 0; n < kernelLength; n++)
                sum += w[n];

            _coefs = new float[kernelLength + 1];
            for (n = 0; n < kernelLength; n++)
                _coefs[n] = (float)(w[n] / sum);
        }

        /// <summary>
        /// Compute the filter lag.
        /// </summary>
        /// <param name="filterOrder">Base filter order</param>
        /// <returns>How many packets this filter lags.</returns>
        public static uint ComputeFilterLag(uint filterOrder)
        {
            // Order 30 gives a lag of 15 packets; order 0 gives none.
            return filterOrder == 0 ? 0 : filterOrder / 2;
        }

        /// <summary>
        /// Compute the lag of this filter.
        /// </summary>
        /// <returns>How many packets this filter lags.</returns>
        public uint ComputeLag()
        {
            return _filterOrder == 0 ? 0 : _filterOrder / 2;
        }

        /// <summary>
        /// Compute the filter order for processing.  The overall filter order
        /// is computed by adding extraFilter per UserGuideTEA_ZALSAVIO4.3.pdf
        /// </summary>
        /// <param name="chanArgs"></param>
        /// <returns></returns>
        public static uint ComputeFilterOrder(ChanArgs chanArgs)
        {
            uint filterOrder = chanArgs.FilterOrder;
            filterOrder += chanArgs.Differential ? 1u : 0u;    // undocumented extra filter
            return filterOrder;
        }

        /// <summary>
        /// Initialize filter.
        /// </summary>
        /// <param name="chanArgs"></param>
        public void Init(ChanArgs chanArgs)
        {
            _filterOrder = ComputeFilterOrder(chanArgs);
            // Order 0 leaves the buffer and coefficients unallocated, so AddPoint and Convolve
            // must not be used on a disabled filter.
            _enabled = chanArgs.FilterOrder != 0;

            if (!_enabled)
            {
                return;
            }

            uint kernelLength = ComputeFilterOrder(chanArgs) + 1;

            // Kernel length can max out at 100 + extra 1 for differential
            // so we need a 102 element array for our kernel
            // "NumCoef + 1"
            _coefs = new float[102];

            // Initialize Circular buffer to hold packet data needed to filter / differentiate
            // At any given time we need enough to filter D[t..t-Filter_Length]
            // This is similar to a rolling average except we also may need to remove the
            // older item when a new one is added
            _vals = new ArrayList((int)_filterOrder + 1);

            // calculate filter coefficients w/ Blackman window
            if (chanArgs.FilterOrder > 0)
            {
                ComputeCoeffs(chanArgs.SamplingRate, chanArgs.FilterCutoff, chanArgs.FilterShift, chanArgs.FilterOrder);
            }
            else    // filter order should be 0
            {
                _coefs[0] = 1;   // Don't filter the waveform
            }

            #region NO!! there is no extra filter here per UserGuideTEA 4.3.pdf
            if (chanArgs.Differential)
            {
                // If we are differentiating the signal then we need to
                // collect an additional sample as we are also applying an
                // undocumented filter.
                /*
                 * When this code was converted to C# no one noticed that the position of the
                 * application of the -1 constant changed from the point where the filter values 
                 * are shifted, which was causing the orientation and the differentiation to 
                 * be incorrect. 
                 *
                 * This means excess TME messages were being generated.
                 */

                for (int i = chanArgs.FilterOrder; i >= 0; i--)
                {
                    // Moves every tap up one place, which needs one slot beyond the kernel; the
                    // array has 102 entries for that.
                    _coefs[i + 1] = _coefs[i];
                }

                _coefs[0] = 0;
                for (int i = 0; i < kernelLength; i++)
                {
                    // Each tap minus the next one is a first difference, scaled by the sampling
                    // rate to give a rate per second.
                    _coefs[i] = _coefs[i] - (i + 1 < kernelLength ? _coefs[i + 1] : 0);
                    _coefs[i] *= chanArgs.SamplingRate;
                    _coefs[i] *= -1; // Invert signal cause rate at pole is negative and we want the change in Std. Rate to be positive
                }

            }
            #endregion
        }

        /// <summary>
        /// Apply filter to the packet data. Data must be this way since this is
        /// called @ pipe close.   If there are not enough elements in list, it
        /// will just return the last value. 
        /// </summary>
        /// <remarks>    
        /// IR Digital Filter is of the form
        /// y = X(t)*H(t) (conv)
        /// y = sum (k=0,N-1,x(k) h(N - k - 1)
        /// Where x is 'reg' and h is 'w'
        /// </remarks>
        /// <returns>Convolved value.</returns>
        public float Convolve()
        {
            uint max = _filterOrder;
            int i = 0;
            // The newest value in the window is paired with _coefs[0], so the oldest is paired
            // with the last tap.
            float convdValue = _coefs[max--] * (float)_vals[i++];
            uint cnt = _filterOrder;
            // Stops summing at the first NaN, which then becomes the result.
            while ((cnt-- > 0) && !float.IsNaN(convdValue))
            {
                convdValue += _coefs[max--] * (float)_vals[i++];
            }
            return convdValue;
        }
    }
}
