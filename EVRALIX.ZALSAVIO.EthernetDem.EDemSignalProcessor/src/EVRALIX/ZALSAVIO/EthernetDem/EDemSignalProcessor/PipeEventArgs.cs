/*
 * Event payloads carry a parsed HotRod EEPROM, an expected-versus-observed ID pair, or an error
 * with its ID and fatal flag.
 */
using System;
namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    public class EepromEventArgs : EventArgs
    {
        public HotRodEEPROM EEPROM;
    }

    public class IdEventArgs : EventArgs
    {
        public uint Expected;
        public uint Observed;
    }

    public class PhysioTelErrorEventArgs : EventArgs
    {
        public uint ID;
        public PhysioTelError Error;
        public bool Fatal;
    }
}
