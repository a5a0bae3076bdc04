/*
 * Converts a reading, on the scale of calibration values [1] and [2], into degrees via a beta
 * equation fitted from those values at temperatures [3] and [4]. Init sets 35 and 39 as the
 * temperature defaults. PreProcess derives and caches the model constants once per batch, and
 * Convert applies them to each sample.
 */
using System;
using StreamCodec;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class TemperatureConvert : UnitConvertBase
    {
        float _beta;           // m_atemp.tc1 in other system
        float _logR1;                   // m_atemp.tc2 in other system
        float _kelvinT1;                // m_atemp.tc6 in other system
        float _kelvinT1Beta;      // m_atemp.tc8 in other system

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

            // Both calibration points must exceed 1 so that their logs are positive.
            if (variables[1] <= 1.0 || variables[2] <= 1.0)
            {
                ret = UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            return ret;
        }

        public override UnitConversionError PreProcess(float[] variables)
        {
            // Uses 273, and the same offset in both directions, so the calibration points map back
            // exactly.
            const float kelvinOffset = 273;
            var ret = base.PreProcess(variables);
            if (UnitConversionError.UCERR_NONE == ret)
            {
                ret = ValidateCalibrations(UnitVar);
                if (UnitConversionError.UCERR_NONE == ret)
                {
                    float logR1 = (float)Math.Log(UnitVar[1]);
                    float logR2 = (float)Math.Log(UnitVar[2]);
                    float kelvinT1 = UnitVar[3] + kelvinOffset;
                    float kelvinT2 = UnitVar[4] + kelvinOffset;
                    float inverseTempDiff = (1 / kelvinT2) - (1 / kelvinT1);
                    // Equal calibration temperatures make the difference zero and beta undefined.
                    if (NumericHelpers.IsNearZero(inverseTempDiff))
                    {
                        ret = UnitConversionError.UCERR_BAD_CALIBRATIONS;
                    }
                    else
                    {
                        _kelvinT1 = kelvinT1;
                        // With this sign convention, beta is negative when [1] exceeds [2] and [3]
                        // is below [4].
                        _beta = (logR1 - logR2) / inverseTempDiff;
                        _logR1 = logR1;
                        _kelvinT1Beta = _kelvinT1 * _beta;
                    }
                }
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            const float kelvinOffset = 273;
            // Clamping to 1 keeps the log defined and non-negative.
            if (data < 1)
                data = 1;
            // Solves 1/T = 1/T1 + (ln[1] − ln data)/beta in kelvin. A reading equal to [1] returns
            // [3], and one equal to [2] returns [4].
            data = (float)(_kelvinT1Beta / (_kelvinT1 * (_logR1 - Math.Log(data)) + _beta) - kelvinOffset);
            return UnitConversionError.UCERR_NONE;
        }

    }
}
