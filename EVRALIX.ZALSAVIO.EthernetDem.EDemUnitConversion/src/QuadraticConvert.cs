/*
 * Fits a quadratic through three calibration points in PreProcess and applies it to each sample.
 * Init must run first, because the fit writes into the coefficient array that Init allocates.
 */
using System;
using System.Linq;
using StreamCodec;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class QuadraticConvert : UnitConvertBase
    {
        private float[] _coefs;

        protected float[] Coefs
        {
            get { return _coefs; }
            set { _coefs = value; }
        }

        public override UnitConversionError Init()
        {
            var ret = base.Init();

            if (UnitConversionError.UCERR_NONE == ret)
            {
                Coefs = new float[3];
            }
            return ret;
        }

        public override UnitConversionError PreProcess(float[] variables)
        {
            var ret = base.PreProcess(variables);
            if (UnitConversionError.UCERR_NONE == ret)
            {
                // Counts [3..5] are the x values and calibrated values [0..2] are the y values,
                // paired by position.
                var adcCalValues = variables.Skip(3).Take(3).ToArray();
                var calValues = variables.Take(3).ToArray();
                ret = NumericHelpers.FitPolynomial(3, adcCalValues, calValues, 2, ref _coefs);
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            // Coefs hold the highest power first, so the result is Coefs[0]*x² + Coefs[1]*x +
            // Coefs[2], evaluated by Horner's rule.
            data = data * (Coefs[0] * data + Coefs[1]) + Coefs[2];
            return UnitConversionError.UCERR_NONE;
        }
    }
}
