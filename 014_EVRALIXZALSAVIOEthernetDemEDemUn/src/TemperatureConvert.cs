using System;
using StreamCodec;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    /// <summary>
    /// Beta thermistor curve from two resistances, slots 1 and 2, at the Celsius temperatures in
    /// slots 3 and 4.
    /// </summary>
    public class TemperatureConvert : UnitConvertBase
    {
        float _tempTolerance;           // m_atemp.tc1 in other system
        float _temp0;                   // m_atemp.tc2 in other system
        float _temp1;                // m_atemp.tc6 in other system
        float _temp1Mult_Temp0;      // m_atemp.tc8 in other system

        public override UnitConversionError Init()
        {
            var ret = base.Init();
            if (UnitConversionError.UCERR_NONE == ret)
            {
                UnitVar[3] = 35;
                UnitVar[4] = 39;
            }
            return ret;
        }

        public override UnitConversionError ValidateCalibrations(float[] variables)
        {
            UnitConversionError ret = UnitConversionError.UCERR_NONE;

            // Values of 1 or less would give a log of zero or below.
            if (variables[1] <= 1.0 || variables[2] <= 1.0)
            {
                ret = UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            return ret;
        }

        public override UnitConversionError PreProcess(float[] variables)
        {
            const float temp0Const = 273;
            var ret = base.PreProcess(variables);
            if (UnitConversionError.UCERR_NONE == ret)
            {
                ret = ValidateCalibrations(UnitVar);
                if (UnitConversionError.UCERR_NONE == ret)
                {
                    float logT1 = (float)Math.Log(UnitVar[1]);
                    float logT2 = (float)Math.Log(UnitVar[2]);
                    float inverseTemp1 = UnitVar[3] + temp0Const;
                    float inverseTemp2 = UnitVar[4] + temp0Const;
                    // Equal calibration temperatures give a zero difference and no beta.
                    float temp1_temp0 = (1 / inverseTemp2) - (1 / inverseTemp1);
                    if (NumericHelpers.IsNearZero(temp1_temp0))
                    {
                        ret = UnitConversionError.UCERR_BAD_CALIBRATIONS;
                    }
                    else
                    {
                        _temp1 = inverseTemp1;
                        // beta = (ln R1 - ln R2) / (1/T2 - 1/T1), with T in kelvin.
                        _tempTolerance = (logT1 - logT2) / temp1_temp0;
                        _temp0 = logT1;
                        _temp1Mult_Temp0 = _temp1 * _tempTolerance;
                    }
                }
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            const float temp0Const = 273;
            // Readings below 1 are clamped so the log is not negative or undefined.
            if (data < 1)
                data = 1;
            // 1/T = 1/T1 + ln(R/R1)/beta, then 273 is subtracted for Celsius.
            data = (float)(_temp1Mult_Temp0 / (_temp1 * (_temp0 - Math.Log(data)) + _tempTolerance) - temp0Const);
            return UnitConversionError.UCERR_NONE;
        }

    }
}
