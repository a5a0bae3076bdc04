/*
 * Converts a raw count as ([2]*count/4096 + [1]) / [3]. Every call rechecks that the divisor [3]
 * is nonzero, and data is left unchanged when it is zero.
 */
using System;
using StreamCodec;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class HDBatteryConvertHigh : UnitConvertBase
    {
        public override UnitConversionError Init()
        {
            var ret = base.Init();

            UnitVar[2] = 1.6f;
            UnitVar[3] = 0.36492f;

            return ret;
        }

        public override UnitConversionError ValidateCalibrations(float[] variables)
        {
            UnitConversionError ret = UnitConversionError.UCERR_NONE;
            if (NumericHelpers.IsNearZero(variables[3]))
            {
                ret = UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            var value = data;
            var ret = ValidateCalibrations(UnitVar);
            if (UnitConversionError.UCERR_NONE == ret)
            {

                // With the Init values and [1] zero, a full-scale 4096 gives 1.6/0.36492, about
                // 4.38.
                data = (UnitVar[2] * value / 4096.0F + UnitVar[1]) / UnitVar[3];
            }
            return ret;
        }
    }
}
