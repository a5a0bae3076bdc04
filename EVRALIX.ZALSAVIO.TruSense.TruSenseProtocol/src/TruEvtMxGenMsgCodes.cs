/*
 * Defines integer codes for general event messages, each built by OR-ing a component code in bits
 * 15–12 with an 8-bit message number in bits 7–0. Masking a code with DeviceCodeMask recovers the
 * component that sent it, and the low byte gives the message within that component. The implant,
 * transceiver and matrix groups reuse the same low numbers for reset (0x01) and error (0x02), so
 * only the component bits tell those codes apart.
 */
namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    ////// Bit fields
    ///Component ID (bits 15 - 12, mask 0xF000):
    ///  0x1000 = implant,
    ///  0x2000 = transceiver,
    ///  0x3000 = matrix controller
    ///Message code (bits 7 - 0, mask 0x00FF)

    public enum TruEvtMxGenMsgCodes : int
    {
        /// <summary>
        /// AND any code with this mask to get its component, for example TrxConnected 0x2003 &amp;
        /// 0xF000 = 0x2000, which equals DeviceCodeTrx. Compare the masked value for equality
        /// rather than testing single bits: DeviceCodeMatrix 0x3000 contains the bits of both
        /// 0x1000 and 0x2000, so MatrixReset 0x3001 &amp; DeviceCodeImplant is non-zero.
        /// </summary>
        DeviceCodeMask = 0xF000,
        DeviceCodeImplant = 0x1000,
        DeviceCodeTrx = 0x2000,
        DeviceCodeMatrix = 0x3000,

        ////// Implant Messages
        ImplantReset = DeviceCodeImplant | 0x01,
        ImplantError = DeviceCodeImplant | 0x02,
        ImplantJoinedSystem = DeviceCodeImplant | 0x11,
        ImplantDataStreamLost = DeviceCodeImplant | 0x12,
        NewImplantDetectedAddedToAcceptList = DeviceCodeImplant | 0x13,
        ImplantJoinRequestTdmaCapacityExceeded = DeviceCodeImplant | 0x15,
        ImplantJoinRequestNotOnAcceptListNotAllowedInTdma = DeviceCodeImplant | 0x16,
        ImplantRemovedFromTdma = DeviceCodeImplant | 0x17,
        ImplantDataStreamFound = DeviceCodeImplant | 0x19,
        ImplantConfigurationSequenceSucceeded = DeviceCodeImplant | 0x1A,
        ImplantConfigurationSequenceFailed = DeviceCodeImplant | 0x1B,
        ImplantModeChangeSequenceFailed = DeviceCodeImplant | 0x1D,
        ImplantMagnetSwipeDetected = DeviceCodeImplant | 0x1E,
        NoDataFromActiveImplant = DeviceCodeImplant | 0x1F,
        /// <summary>
        /// The low numbers continue up to 0x2D for implants; any new number must fit in the low
        /// byte (at most 0xFF) or it spills into the component bits.
        /// </summary>
        ReceivedDataForUnknownImplant = DeviceCodeImplant| 0x20,
        NotEnoughDataForImplantChannel = DeviceCodeImplant| 0x21,
        BadImplantHeaderCrc = DeviceCodeImplant| 0x22,
        BadImplantSensorHeaderCrc = DeviceCodeImplant | 0x23,
        ImplantDidNotSendDataFromEnabledChannel = DeviceCodeImplant | 0x24,
        ImplantSentDataForADisabledChannel = DeviceCodeImplant |0x25,
        ImplantModeChangeSequenceSucceededShipping = DeviceCodeImplant | 0x26,
        ImplantModeChangeSequenceSucceededSleep = DeviceCodeImplant | 0x27,
        ImplantModeChangeSequenceSucceededStandby = DeviceCodeImplant | 0x28,
        ImplantModeChangeSequenceSucceededActive = DeviceCodeImplant | 0x29,
        ReceivedDataForNonActiveImplant = DeviceCodeImplant | 0x2A,
        ChannelDependencyCalculationsSkipped = DeviceCodeImplant | 0x2B,
        ImplantLeftRfRange = DeviceCodeImplant | 0x2C,
        ImplantReenteredRfRange = DeviceCodeImplant | 0x2D,

        ////// TRx Messages
        TrxReset = DeviceCodeTrx | 0x01,
        TrxError = DeviceCodeTrx | 0x02,
        TrxConnected = DeviceCodeTrx | 0x03,
        TrxDisconnected = DeviceCodeTrx | 0x04,
        TrxOfWrongModelNumberConnected = DeviceCodeTrx | 0x05,

        ////// Matrix Messages
        MatrixReset = DeviceCodeMatrix | 0x01,
        MatrixError = DeviceCodeMatrix | 0x02,
        MatrixRfModeRevertToDisabled = DeviceCodeMatrix | 0x05,
        MatrixRfLbtFrameBeaconDropped = DeviceCodeMatrix | 0x06,
        MatrixRfLbtInterferenceDetected = DeviceCodeMatrix | 0x07,
        MatrixDspIncomingDataQueueFull = DeviceCodeMatrix | 0x08,
        MatrixDspOutgoingDataQueueFull = DeviceCodeMatrix | 0x09,
        MatrixDspFpgaCommunicationError = DeviceCodeMatrix | 0x0A,
        MatrixArmDspCommunicationError = DeviceCodeMatrix | 0x0B,
        MatrixFpgaDspMemoryCrcError = DeviceCodeMatrix | 0x0C,
        // Link assessment messages of the CLC (the assessment transformer reads them).
        DeviceEnteredAssessment = DeviceCodeMatrix | 0x0D,
        AssociateDevice70Failure = DeviceCodeMatrix | 0x0E,
        DeviceCommandTimeout = DeviceCodeMatrix | 0x0F,
        DeviceConnectionFailure = DeviceCodeMatrix | 0x10,
        CLCSnapshot = DeviceCodeMatrix | 0x11,
        CLCTemperature = DeviceCodeMatrix | 0x12
    }
}
