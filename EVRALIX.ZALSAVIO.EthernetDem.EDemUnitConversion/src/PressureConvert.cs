/*
 * Converts readings with the three-point quadratic fit, lowering the constant term by a trim
 * value. A long run of results below a detect level produces a range error.
 */
using System;
using System.Text;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class PressureConvert : QuadraticConvert
    {
        float _pressureDetectLevel;
        int _setPressureDetect;
        int _resetPressureDetect;

        public override UnitConversionError Init()
        {
            var ret = base.Init();

            if(UnitConversionError.UCERR_NONE == ret)
            {
                UnitVar[0] = 750.0f;     // atm pressure set point
                UnitVar[1] = 850.0f;     // atm average point
                UnitVar[2] = 950.0f;     // maximum atm pressure point
                _pressureDetectLevel = -1.0E6f;

                _setPressureDetect = _resetPressureDetect = 500;
            }
            return ret;
        }

        public override UnitConversionError PreProcess(float[] variables)
        {
            var ret = base.PreProcess(variables);
            if (UnitConversionError.UCERR_NONE == ret)
            {
                // The fit rewrites all three coefficients each batch, so the trim [6] is
                // subtracted once rather than accumulating.
                Coefs[2] -= variables[6];   // update with the Trim value
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            var ret = base.Convert(ref data);

            if (data < _pressureDetectLevel)
            {
                // The 500th consecutive result below -1e6 returns UCERR_RANGE_ERROR with data
                // already converted. The counter then goes negative and fires again only after a
                // result at or above the level resets it.
                if ((--_setPressureDetect) == 0)
                {
                    return UnitConversionError.UCERR_RANGE_ERROR;
                }
            }
            else
            {
                _setPressureDetect = _resetPressureDetect;
            }

            return ret;
        }
    }
}
