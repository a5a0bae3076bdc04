/*
 * Converts a raw count into a temperature-compensated battery value. PreProcess adopts the
 * caller's array, marks the temperature slot [0] as NaN, checks that [4] is nonzero and caches the
 * part of the formula that does not depend on the count. OnUpdateTemperature writes readings into
 * [0]. Until a reading arrives after PreProcess, NaN flows into every result.
 */
using System;
using StreamCodec;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class HDBatteryConvertLow : UnitConvertBase
    {
        public override UnitConversionError Init()
        {
            var ret = base.Init();

            // UnitVar[0] is reserved for Temperature

            UnitVar[2] = 0.0014f;
            UnitVar[3] = 0.85485f;
            UnitVar[4] = 0.8862f;
            UnitVar[5] = -0.024f;

            return ret;
        }

        public override UnitConversionError ValidateCalibrations(float[] variables)
        {
            UnitConversionError ret = UnitConversionError.UCERR_NONE;
            if (NumericHelpers.IsNearZero(variables[4]))
            {
                ret = UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            return ret;
        }

        private float _calc;

        public override UnitConversionError PreProcess(float[] variables)
        {
            var ret = base.PreProcess(variables);
            if (UnitConversionError.UCERR_NONE == ret)
            {
                variables[0] = float.NaN;   // Need system to clock Temp into variable[0]
                ret = ValidateCalibrations(UnitVar);
                if (UnitConversionError.UCERR_NONE == ret)
                {
                    // Depends on neither count nor temperature, so it is computed once per batch
                    // and reused by Convert.
                    _calc = UnitVar[3] / UnitVar[4] + UnitVar[5] + UnitVar[1] / 1000;
                }
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            UnitConversionError ret = UnitConversionError.UCERR_NONE;
            var value = data;
            if (NumericHelpers.IsNearZero(UnitVar[4]))
            {
                ret = UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            else
            {
                var val1 = UnitVar[2] * (36.0F - UnitVar[0]);

                // The denominator reaches zero when count/4096 equals [4], about 3630 counts with
                // the default 0.8862, and turns negative above that.
                data = (val1 / UnitVar[4] + _calc) / (1.0F - value / 4096.0F / UnitVar[4]);
            }
            return ret;
        }

        public void OnUpdateTemperature(object sender, TemperatureUpdateEventArgs eventArgs)
        {
            // Writes into the current working array, which after PreProcess is the caller's array,
            // so a reading taken before PreProcess is overwritten with NaN.
            UnitVar[0] = eventArgs.Temperature;
        }
    }
}
