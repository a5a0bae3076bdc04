/*
 * Evaluates a polynomial whose order, from 1 to 8, sits in [0], with coefficients in [1] onward,
 * highest power first.
 */
using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class PolynomialConvert : UnitConvertBase
    {
        public override UnitConversionError ValidateCalibrations(float[] variables)
        {
            UnitConversionError ret = UnitConversionError.UCERR_NONE;
            // The cast truncates, so 2.7 counts as order 2.
            var order = (int)variables[0];
            if (order < 1 || order > 8)      // orders 1 - 8.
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
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            // Order n reads n+1 coefficients, [1] through [n+1], so the working array must hold at
            // least n+2 entries.
            var order = (int)UnitVar[0] + 1;
            var val = (double)UnitVar[1];
            for (var i = 2; i <= order; ++i)
            {
                // Horner's rule: order 2 with [1]=2, [2]=3, [3]=4 and data 5 steps through 2, then
                // 13, then 69.
                val = data * val + UnitVar[i];
            }
            data = (float)val;
            return UnitConversionError.UCERR_NONE;
        }
    }
}
