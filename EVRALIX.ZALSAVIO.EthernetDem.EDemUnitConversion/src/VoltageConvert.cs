/*
 * Converts raw voltage data by dividing it by the unit variable at index 4. PreProcess rejects a
 * zero value there before any conversion.
 */
#pragma warning disable CS1591
using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class VoltageConvert : UnitConvertBase
    {
        private const int VOLTAGE_ZERO_INDEX = 4;
        public VoltageConvert() { }

        public override UnitConversionError ValidateCalibrations(float[] variables)
        {
            UnitConversionError error = UnitConversionError.UCERR_NONE;

            // float.Epsilon is the smallest positive float, so this test catches an exact zero
            // only.
            if (Math.Abs(variables[VOLTAGE_ZERO_INDEX]) < float.Epsilon)
            {
                error = UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }

            return error;
        }

        public override UnitConversionError PreProcess(float[] variables)
        {
            UnitConversionError error = base.PreProcess(variables);

            // Runs only after base preprocessing succeeds, and it checks UnitVar, not the array
            // passed in.
            if (error == UnitConversionError.UCERR_NONE)
            {
                // Called just to check for zero { done above }
                error = ValidateCalibrations(UnitVar);
            }

            return error;
        }

        public override UnitConversionError Convert(ref float data)
        {
            // This assumes PreProcess succeeded. A zero divisor gives Infinity or NaN, not an
            // exception. For example, 2.5 divided by 0.5 gives 5.0.
            data = data / UnitVar[VOLTAGE_ZERO_INDEX];
            return UnitConversionError.UCERR_NONE;
        }
    }
}
