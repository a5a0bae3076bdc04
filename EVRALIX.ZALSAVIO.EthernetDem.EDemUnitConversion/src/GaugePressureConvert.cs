/*
 * Applies the two-point linear conversion, then adds [4] as an offset, but only when the linear
 * step succeeds; Init makes 100 the default second range point.
 */
using System;
using System.Text;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class GaugePressureConvert : LinearConvert
    {
        public override UnitConversionError Init()
        {
            var ret = base.Init();

            UnitVar[1] = 100.0f;

            return ret;
        }

        public override UnitConversionError Convert(ref float data)
        {
            var ret = base.Convert(ref data);

            if (UnitConversionError.UCERR_NONE == ret)
            {
                data += UnitVar[4];
            }

            return ret;
        }
    }
}
