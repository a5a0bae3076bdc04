namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    /// <summary>
    /// Header command ids of the CLC messages the transformer receives (MxMessage.Header.Cmd):
    /// responses are the command number with MsgtypeResponse, data 0x02xxxxxx, events 0x03xxxxxx.
    /// </summary>
    public static class NgMessageCodes
    {
        public const uint Msg_ImplantSensorData = (uint)(Trumsg.MsgtypeDataPacket | Trumsg.ImplantSensorData);
        public const uint Msg_MatrixGeneralMessage = NgEvtMatrixGeneralMessage.COMMAND_CODE;
        public const uint Msg_GetTrxRssiStatus = (uint)(Trumsg.MsgtypeMatrix2Dacss | Trumsg.RssiData);
        public const uint Msg_GetMatrixDynamicStatus = (uint)(Trumsg.MsgtypeResponse | Trumsg.GetMatrixDynamicStatus);
        public const uint Msg_GetTrxInformation = (uint)(Trumsg.MsgtypeResponse | Trumsg.GetTrxInformation);
        public const uint Msg_GetImplantInformation = (uint)(Trumsg.MsgtypeResponse | Trumsg.GetImplantInformation);
        public const uint Msg_GetImplantStatus = (uint)(Trumsg.MsgtypeResponse | Trumsg.GetImplantStatus);
        public const uint Msg_SetImplantMode = (uint)(Trumsg.MsgtypeResponse | Trumsg.SetImplantMode);
        /// <summary>
        /// Response to the implant leakage test command (number 0x65, after ImplantForceJoinSequence);
        /// no message class of this protocol carries it, so it only ever reaches the ignore case.
        /// </summary>
        public const uint Msg_SetImplantLeakageMode = (uint)Trumsg.MsgtypeResponse | 0x65u;
    }

    /// <summary>
    /// General message codes (NgEvtMatrixGeneralMessage.MessageCode) under the names the
    /// transformer's handlers use; the values are those of TruEvtMxGenMsgCodes.
    /// </summary>
    public static class NgEventCodes
    {
        // Implant
        public const ushort Event_ImplantReset = (ushort)TruEvtMxGenMsgCodes.ImplantReset;
        public const ushort Event_ImplantError = (ushort)TruEvtMxGenMsgCodes.ImplantError;
        public const ushort Event_ImplantJoined = (ushort)TruEvtMxGenMsgCodes.ImplantJoinedSystem;
        public const ushort Event_ImplantDataStreamLost = (ushort)TruEvtMxGenMsgCodes.ImplantDataStreamLost;
        public const ushort Event_ImplantAddedToAcceptList = (ushort)TruEvtMxGenMsgCodes.NewImplantDetectedAddedToAcceptList;
        public const ushort Event_TDMACapacityExceeded = (ushort)TruEvtMxGenMsgCodes.ImplantJoinRequestTdmaCapacityExceeded;
        public const ushort Event_ImplantNotInRange = (ushort)TruEvtMxGenMsgCodes.ImplantJoinRequestNotOnAcceptListNotAllowedInTdma;
        public const ushort Event_ImplantRemovedFromTDMA = (ushort)TruEvtMxGenMsgCodes.ImplantRemovedFromTdma;
        public const ushort Event_ImplantDataStreamFound = (ushort)TruEvtMxGenMsgCodes.ImplantDataStreamFound;
        public const ushort Event_ImplantConfigurationSucceeded = (ushort)TruEvtMxGenMsgCodes.ImplantConfigurationSequenceSucceeded;
        public const ushort Event_ImplantConfigurationFailed = (ushort)TruEvtMxGenMsgCodes.ImplantConfigurationSequenceFailed;
        public const ushort Event_ImplantModeChangeFailed = (ushort)TruEvtMxGenMsgCodes.ImplantModeChangeSequenceFailed;
        public const ushort Event_ImplantMagnetSwipeDetected = (ushort)TruEvtMxGenMsgCodes.ImplantMagnetSwipeDetected;
        public const ushort Event_ImplantNoDataForEnabledChannel = (ushort)TruEvtMxGenMsgCodes.NoDataFromActiveImplant;
        public const ushort Event_ImplantDataForUnknownJoinedImplantReceived = (ushort)TruEvtMxGenMsgCodes.ReceivedDataForUnknownImplant;
        public const ushort Event_ImplantNotEnoughDataForChannel = (ushort)TruEvtMxGenMsgCodes.NotEnoughDataForImplantChannel;
        public const ushort Event_ImplantBadActivePacketCRC = (ushort)TruEvtMxGenMsgCodes.BadImplantHeaderCrc;
        public const ushort Event_ImplantBadPacketCRC = (ushort)TruEvtMxGenMsgCodes.BadImplantSensorHeaderCrc;
        public const ushort Event_ImplantDidNotSendSampledDataForEnabledChannelViaRF = (ushort)TruEvtMxGenMsgCodes.ImplantDidNotSendDataFromEnabledChannel;
        public const ushort Event_ImplantSentDataForADisabledChannel = (ushort)TruEvtMxGenMsgCodes.ImplantSentDataForADisabledChannel;
        public const ushort Event_ImplantTransitionedToPowerModeOff = (ushort)TruEvtMxGenMsgCodes.ImplantModeChangeSequenceSucceededShipping;
        public const ushort Event_ImplantTransitionedToPowerModeSleep = (ushort)TruEvtMxGenMsgCodes.ImplantModeChangeSequenceSucceededSleep;
        public const ushort Event_ImplantTransitionedToPowerModeStandby = (ushort)TruEvtMxGenMsgCodes.ImplantModeChangeSequenceSucceededStandby;
        public const ushort Event_ImplantTransitionedToPowerModeActive = (ushort)TruEvtMxGenMsgCodes.ImplantModeChangeSequenceSucceededActive;
        public const ushort Event_ImplantRxData = (ushort)TruEvtMxGenMsgCodes.ReceivedDataForNonActiveImplant;
        public const ushort Event_ImplantNonLiveDataOnChannelsWithDependentAndLiveFullRate = (ushort)TruEvtMxGenMsgCodes.ChannelDependencyCalculationsSkipped;
        public const ushort Event_ImplantOutOfRangeWarning = (ushort)TruEvtMxGenMsgCodes.ImplantLeftRfRange;
        public const ushort Event_ImplantInRangeWarning = (ushort)TruEvtMxGenMsgCodes.ImplantReenteredRfRange;

        // Transceiver
        public const ushort Event_TrxReset = (ushort)TruEvtMxGenMsgCodes.TrxReset;
        public const ushort Event_TrxError = (ushort)TruEvtMxGenMsgCodes.TrxError;
        public const ushort Event_TrxResponding = (ushort)TruEvtMxGenMsgCodes.TrxConnected;
        public const ushort Event_TrxErrorNotResponding = (ushort)TruEvtMxGenMsgCodes.TrxDisconnected;
        public const ushort Event_TrxWrongRegion = (ushort)TruEvtMxGenMsgCodes.TrxOfWrongModelNumberConnected;

        // CLC
        public const ushort Event_ClcReset = (ushort)TruEvtMxGenMsgCodes.MatrixReset;
        public const ushort Event_ClcError = (ushort)TruEvtMxGenMsgCodes.MatrixError;
        public const ushort Event_ClcRfModeRevertToDisabled = (ushort)TruEvtMxGenMsgCodes.MatrixRfModeRevertToDisabled;
        public const ushort Event_ClcRfLbtFrameBeaconDropped = (ushort)TruEvtMxGenMsgCodes.MatrixRfLbtFrameBeaconDropped;
        public const ushort Event_ClcRfLbtInterferenceDetected = (ushort)TruEvtMxGenMsgCodes.MatrixRfLbtInterferenceDetected;
        public const ushort Event_ClcDspIncomingDataQueueFull = (ushort)TruEvtMxGenMsgCodes.MatrixDspIncomingDataQueueFull;
        public const ushort Event_ClcDspOutgoingDataQueueFull = (ushort)TruEvtMxGenMsgCodes.MatrixDspOutgoingDataQueueFull;
        public const ushort Event_ClcDspFpgaCommunicationError = (ushort)TruEvtMxGenMsgCodes.MatrixDspFpgaCommunicationError;
        public const ushort Event_ClcArmDspCommunicationError = (ushort)TruEvtMxGenMsgCodes.MatrixArmDspCommunicationError;
        public const ushort Event_ClcFpgaDspMemoryCrcError = (ushort)TruEvtMxGenMsgCodes.MatrixFpgaDspMemoryCrcError;
    }
}
