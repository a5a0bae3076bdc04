/*
 * Carries one temperature reading, which HDBatteryConvertLow.OnUpdateTemperature copies into its
 * working array.
 */
using System;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion
{
    public class TemperatureUpdateEventArgs : EventArgs
    {
        public float Temperature;

        public TemperatureUpdateEventArgs()
        {

        }
    }
}
