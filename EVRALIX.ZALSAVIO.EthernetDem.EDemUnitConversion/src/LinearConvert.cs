/*
 * Maps raw counts onto the line through two calibration points. The slope is computed once per
 * batch in PreProcess and applied to each sample.
 */
using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class LinearConvert : UnitConvertBase
    {
        /// <summary>
        /// Count [2] maps to range [0], and count [3] maps to range [1].
        /// </summary>
        const int calAd1 = 2;
        const int calAd0 = 3;
        const int calRange1 = 1;
        const int calRange0 = 0;
        float _slope;

        public override UnitConversionError ValidateCalibrations(float[] variables)
        {
            UnitConversionError ret = UnitConversionError.UCERR_NONE;

            // Rejects equal counts or equal range values, which would give an infinite or zero
            // slope.
            if (Math.Abs(variables[calAd0] - variables[calAd1]) < float.Epsilon ||
                Math.Abs(variables[calRange1] - variables[calRange0]) < float.Epsilon)
            {
                ret = UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            return ret;
        }

        public override UnitConversionError PreProcess(float[] variables)
        {
            var ret = base.PreProcess(variables);
            if (UnitConversionError.UCERR_NONE == ret)
            {
                ret = ValidateCalibrations(UnitVar);
                if (UnitConversionError.UCERR_NONE == ret)
                {
                    _slope = (UnitVar[calRange1] - UnitVar[calRange0]) / (UnitVar[calAd0] - UnitVar[calAd1]);
                }
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            // Example: ranges 0 and 100 at counts 200 and 1200 give a slope of 0.1, so 700 becomes
            // 50. If PreProcess rejected the calibrations, the previous slope stays in use.
            data = _slope * (data - UnitVar[calAd1]) + UnitVar[calRange0];
            return UnitConversionError.UCERR_NONE;
        }
    }
}
