namespace Discovery
{
    /// <summary>
    /// Commands of the instrument's EEPROM exchange; the instrument answers each with a 14-character
    /// frame "\r*11X=" + 8 characters (X = A, B, C, D).
    /// </summary>
    internal static class Constants
    {
        public const string AmbientCommandEepromTransceiveData1 = "?11A=";
        public const string AmbientCommandEepromTransceiveData2 = "?11B=";
        public const string AmbientCommandEepromTransceiveData3 = "?11C=";
        public const string AmbientCommandEepromTransceiveData4 = "?11D=";
    }
}
