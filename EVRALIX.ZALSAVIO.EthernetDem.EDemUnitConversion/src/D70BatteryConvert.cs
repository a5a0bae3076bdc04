/*
 * A BatteryConvert whose Init overrides the defaults and whose day estimate is a log-normal curve
 * of the count.
 */
using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class D70BatteryConvert : BatteryConvert
    {
        public override UnitConversionError Init()
        {
            var ret = base.Init();

            UnitVar[2] = 3570;      // to make older FW work
            UnitVar[4] = 64.5f;
            UnitVar[5] = 8.208f;
            UnitVar[6] = -0.000482f;

            return ret;
        }

        protected override double ConvertToDays(double dblVoltage)
        {
            if (dblVoltage <= 0.0)
            {
                return 0.0;
            }
            else
            {
                // With a negative [6], days peak at [4] where ln(count) equals [5], and fall off
                // on both sides.
                double LogV = Math.Log(dblVoltage) - UnitVar[5];
                return UnitVar[4] * Math.Exp(LogV * LogV / UnitVar[6]);
            }
        }
    }
}
