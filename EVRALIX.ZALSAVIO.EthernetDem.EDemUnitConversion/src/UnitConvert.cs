/*
 * Maps a unit type to a new converter object that applies that unit's conversion rule. Callers
 * choose the conversion by unit type and then work only through the returned UnitConvertBase. Many
 * unit types share one converter class. UTYPE_CURRENT, or any type without a case, raises
 * InvalidOperationException instead of returning null.
 */
#pragma warning disable CS1591
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    /// <summary>
    /// Provides unit conversion functions, data in, eng out.
    /// </summary>
    public static class UnitConvert
    {
        /// <summary>
        /// A new instance is built on every call, so two callers never receive the same converter
        /// object.
        /// </summary>
        public static UnitConvertBase GetConverter(UnitType t)
        {
            switch (t)
            {
                case UnitType.UTYPE_RPM:
                case UnitType.UTYPE_KOHM:
                case UnitType.UTYPE_SY:
                case UnitType.UTYPE_MV:
                case UnitType.UTYPE_SIGNAL5V:
                case UnitType.UTYPE_SIGNAL3V:
                case UnitType.UTYPE_SIGNALHALFVDD:
                case UnitType.UTYPE_SIGNAL8:
                case UnitType.UTYPE_OHM:
                    // These units use UnitConvertBase itself, with no subclass overriding its
                    // behaviour.
                    return new UnitConvertBase();
                case UnitType.UTYPE_DIRECT:
                case UnitType.UTYPE_SIGNALCURRENT:
                    return new LinearConvert();
                case UnitType.UTYPE_BATPCTLI:
                case UnitType.UTYPE_BATPCTPBS:
                    return new QuadraticConvert();
                case UnitType.UTYPE_VOLTS:
                case UnitType.UTYPE_SIGNAL10V:
                case UnitType.UTYPE_SIGNAL15V:
                case UnitType.UTYPE_SIGNAL24V:
                case UnitType.UTYPE_SIGNAL12V:
                case UnitType.UTYPE_SIGNAL2V:
                case UnitType.UTYPE_SIGNAL6V:
                case UnitType.UTYPE_SIGNAL12V10V:
                    // All these voltage signal types share VoltageConvert, which divides each raw
                    // value by a calibration value.
                    return new VoltageConvert();
                case UnitType.UTYPE_PSI:
                case UnitType.UTYPE_PA:
                case UnitType.UTYPE_MMHG:
                    return new PressureConvert();
                // Unlike the grouped cases above, each battery unit type maps to its own converter
                // class.
                case UnitType.UTYPe_TBATTERY:
                    return new BatteryConvert();
                case UnitType.UTYPE_D70_TBATTERYLI:
                    return new D70BatteryConvert();
                case UnitType.UTYPE_HD_TBATTERYLI:
                    return new HDBatteryConvertHigh();
                case UnitType.UTYPE_HD_TBATTERYPBS:
                    return new HDBatteryConvertLow();
                case UnitType.UTYPE_POLYNOMIAL:
                    return new PolynomialConvert();
                case UnitType.UTYPE_CELSIUS:
                    return new TemperatureConvert();
                case UnitType.UTYPE_PRGAUGE_PSI:
                case UnitType.UTYPE_PRGAUGE_MPA:
                case UnitType.UTYPE_PRGAUGE_BAR:
                    return new GaugePressureConvert();
                // UTYPE_CURRENT has its own case so that it fails with a message naming it, not
                // the generic unknown-type message.
                case UnitType.UTYPE_CURRENT:
                    throw new System.InvalidOperationException("UTYPE_CURRENT is not a valid unit type");
                default:
                    throw new System.InvalidOperationException("Unknown unit type");
            };
        }
    }
}
