/*
 * Turns raw battery readings into either a count or an estimated number of days, and reports a run
 * of sleep-level readings. Init seeds defaults into a fresh array. PreProcess then adopts the
 * caller's array, rejects a zero gain [1] together with a zero offset [0], and picks the output
 * form. Convert runs once per sample. CountDown lives on the object and PreProcess does not reset
 * it, so it carries across batches.
 */
using System;
using StreamCodec;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class BatteryConvert : UnitConvertBase
    {
        protected bool ResultInDays { get; set; }

        protected int CountDown { get; set; }
        protected int ResetCount { get; set; }

        public override UnitConversionError Init()
        {
            var ret = base.Init();

            if (UnitConversionError.UCERR_NONE == ret)
            {
                CountDown = ResetCount = 250;
                UnitVar[2]= 1570;       // SleepVoltAdcCount
                UnitVar[4] = -0.000401f;      // D5BatterySlope
                UnitVar[5] = 1.2615f;         // D5BatteryIntercept
                UnitVar[6] = -979.5f;         // D5BatteryDays
            }
            return ret;
        }

        public override UnitConversionError ValidateCalibrations(float[] variables)
        {
            UnitConversionError ret = UnitConversionError.UCERR_NONE;

            if (NumericHelpers.IsNearZero(variables[0]) && NumericHelpers.IsNearZero(variables[1]))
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
                ret = ValidateCalibrations(variables);
                if (UnitConversionError.UCERR_NONE != ret)
                {
                    return ret;
                }
                // Days are reported unless [4], [5] and [6] are all exactly zero; any one nonzero
                // coefficient selects days.
                ResultInDays = !(NumericHelpers.IsNearZero(variables[4]) && NumericHelpers.IsNearZero(variables[5]) && NumericHelpers.IsNearZero(variables[6]));
                variables[3] = 0;     // must reset this for each batch of processing.
            }
            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            var ezbc = UnitVar[1] * data + UnitVar[0];

            // Check for Battery in Sleepmode
            if (ezbc >= UnitVar[2])
            {
                // The 250th consecutive sample at or above [2] returns UCERR_BATTERY_OK and leaves
                // data unconverted. Later samples drive CountDown negative, so this fires once
                // until a lower sample resets the counter.
                if ((--CountDown) == 0)
                {
                    return UnitConversionError.UCERR_BATTERY_OK;
                }
            }
            else
            {
                CountDown = ResetCount;
            }

            if (ResultInDays)
            {
                var days = ConvertToDays(ezbc);
                data = (float)days;
                if (data < 0.0f)
                {
                    data = 0.0f;
                }
            }
            else
            {
                data = (float)ezbc;
            }
            return UnitConversionError.UCERR_NONE;
        }

        protected virtual double ConvertToDays(double dblVoltage)
        {
            // A quadratic in the count. With the Init values, 1500 gives
            // 1500*(-0.6015+1.2615)-979.5 = 10.5 days, while 1000 gives -119, which Convert clamps
            // to 0.
            return dblVoltage * (UnitVar[4] * dblVoltage + UnitVar[5]) + UnitVar[6];
        }
    }
}
