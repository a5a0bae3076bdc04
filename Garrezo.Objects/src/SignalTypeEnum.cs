/*
 * Declares SignalTypeEnum, a byte-backed list of signal types numbered 0 to 28 without gaps, and
 * KnownZalsavioSignalType, whose members each carry a SignalTypeInfo attribute pairing a GUID
 * string with an AlgorithmType id. Both enums use similar names but different numbers, so casting
 * one to the other does not map names to matching names: Ecg is 5 in the first enum and 4 in the
 * second.
 */
namespace Garrezo.Objects
{
    public enum SignalTypeEnum : byte
    {
        Unknown = 0,
        AirwayFlow = 1,
        LungPressure = 2,
        BoxFlow = 3,
        BloodPressure = 4,
        Ecg = 5,
        Emg = 6,
        Eeg = 7,
        Eng = 8,
        Eog = 9,
        AmbientPressure = 10,
        Activity = 11,
        SignalStrength = 12,
        BatteryVoltage = 13,
        BatteryLifeRemaining = 14,
        BatteryDaysRemaining = 15,
        OnTime = 16,
        Impedance = 17,
        LeftVentricularPressure = 18,
        VentricularPressure = 19,
        VenousPressure = 20,
        ArterialPressure = 21,
        BloodFlow = 22,
        Temperature = 23,
        Humidity = 24,
        BiasFlow = 25,
        AerosolConcentration = 26,
        Tension = 27,
        Glucose = 28
    }

    /// <summary>
    /// Members take implicit values in declaration order, from Pressure 0 through Raw 18. Many
    /// members share AlgorithmType.Raw, so the algorithm id alone does not identify a signal type.
    /// </summary>
    public enum KnownZalsavioSignalType
    {
        [SignalTypeInfo("935C98D0-6DB9-41D6-B340-C64EC6765EE1", (int)AlgorithmType.Bp)]
        Pressure,

        [SignalTypeInfo("97A904AA-85E4-402B-9A17-9F754FCDEB31", (int)AlgorithmType.Baro)]
        AmbientPressure,

        [SignalTypeInfo("B77C730D-0372-43F7-90DD-30DFD711C6E6", (int)AlgorithmType.Lvp)]
        LvPressure,

        [SignalTypeInfo("54F7EAB7-E873-4360-A95A-B1BE1C533D9E", (int)AlgorithmType.Raw)]
        RespPressure,

        [SignalTypeInfo("AB8D9C40-9964-46D4-9C5D-B12E3BBB7A1A", (int)AlgorithmType.Ecg)]
        Ecg,

        [SignalTypeInfo("EB11EFE1-5714-42EB-A8F3-082D1EFEC5B9", (int)AlgorithmType.Raw)]
        Eeg,

        [SignalTypeInfo("C52B9413-759C-48DF-98B0-696E40B4BC73", (int)AlgorithmType.Emg)]
        Emg,

        [SignalTypeInfo("80F47A8D-9817-4A73-8B9C-B4949AB562A8", (int)AlgorithmType.Raw)]
        Eng,

        [SignalTypeInfo("805CF07B-4F60-4990-9B4A-453ED5928D38", (int)AlgorithmType.Raw)]
        Eog,

        [SignalTypeInfo("28CEBE6A-E840-4A3F-BA07-0BB4BCE9D200", (int)AlgorithmType.Act)]
        Activity,

        [SignalTypeInfo("F37F7450-A3B7-4325-88A8-2998E5A10939", (int)AlgorithmType.Temp)]
        Temperature,

        [SignalTypeInfo("C0D3E17C-09E4-444B-BE15-D3FF9BC0C0D8", (int)AlgorithmType.Raw)]
        SignalStrength,

        [SignalTypeInfo("F2B08719-0E26-4A01-B277-026B68A7ED03", (int)AlgorithmType.Raw)]
        BatteryVoltage,

        [SignalTypeInfo("231BF0C2-C348-441F-B449-8707CF102A09", (int)AlgorithmType.Raw)]
        BatteryLifeRemaining,

        [SignalTypeInfo("DCFE03C7-2E68-42BB-A6B9-EBF07B25E87B", (int)AlgorithmType.Raw)]
        BatteryDaysRemaining,

        [SignalTypeInfo("a272b292-e8ae-4732-b925-9faccb1b9bcb", (int)AlgorithmType.Raw)]
        Impedance,

        [SignalTypeInfo("3602bd00-9ec0-45ba-b89b-1cf2690b9dc0", (int)AlgorithmType.Raw)]
        OnTime,

        [SignalTypeInfo("1f7f1007-3c1e-4669-ba76-d745cf7ddcce", (int)AlgorithmType.Glu)]
        Glucose,

        [SignalTypeInfo("A2D8463B-6440-4906-AB0D-7F8E7364C4BE", (int)AlgorithmType.Raw)]
        Raw,

        /// <summary>
        /// EMG is an alias of Emg with value 6 and an identical attribute, so reflection that
        /// resolves value 6 to either name reads the same GUID and algorithm id.
        /// </summary>
        [SignalTypeInfo("C52B9413-759C-48DF-98B0-696E40B4BC73", (int)AlgorithmType.Emg)]
        EMG = Emg,
    }
}
