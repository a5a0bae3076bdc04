/*
 * Defines the conversion cycle. Init allocates ten working variables. PreProcess swaps in the
 * caller's array by reference, so later writes by subclasses land in that array. Convert then
 * handles one sample at a time.
 */
using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class UnitConvertBase
    {
        public const int MaxUnitVar = 10;
        protected float[] UnitVar;

        public virtual UnitConversionError ValidateCalibrations(float[] variables)
        {
            return UnitConversionError.UCERR_NONE;
        }

        public virtual UnitConversionError Init()
        {
            UnitVar = new float[MaxUnitVar];
            return UnitConversionError.UCERR_NONE;
        }

        public virtual UnitConversionError PreProcess(float[] variables)
        {
            UnitVar = variables;
            return UnitConversionError.UCERR_NONE;
        }

        public virtual UnitConversionError Convert(ref float data)
        {
            // By default, data passes through unchanged.
            return UnitConversionError.UCERR_NONE;
        }
    }
}
