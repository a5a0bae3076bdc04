using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.UPnP;
using System;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication {
    /// <summary>
    ///     Factory methods for dacss event messages
    /// </summary>
    public static class MxDefUtil {
        /// <summary>
        ///     Message code of the regain hw control event
        /// </summary>
        private const short RegainHwControlCode = 15222;

        /// <summary>
        ///     Message code of the release hw control event
        /// </summary>
        private const short ReleaseHwControlCode = 15223;

        /// <summary>
        ///     Message code of the UPnP found event
        /// </summary>
        private const short UpnpFoundCode = 15210;

        /// <summary>
        ///     Message code of the UPnP lost event
        /// </summary>
        private const short UpnpLostCode = 15211;

        /// <summary>
        ///     Message code of the matrix communication failed event
        /// </summary>
        private const short MatrixCommFailCode = 15213;

        /// <summary>
        ///     Create DacssEvtGeneralMessage with the given message set for notification purpose
        /// </summary>
        public static DacssEvtGeneralMessage CreateRegainHwControlEvent(MxMessageSets msgSet) {
            // Only the code and the message set are set; device and matrix fields stay zero
            // because this event concerns hardware control and not a specific device.
            return new DacssEvtGeneralMessage {
                MessageCode = RegainHwControlCode,
                MessageSet = (uint) msgSet
            };
        }

        /// <summary>
        ///     Create DacssEvtGeneralMessage with the given message set for notification purpose
        /// </summary>
        public static DacssEvtGeneralMessage CreateReleaseHwControlEvent(MxMessageSets msgSet) {
            // Same layout as the regain event; receivers tell the two apart only by code 15223
            // versus 15222.
            return new DacssEvtGeneralMessage {
                MessageCode = ReleaseHwControlCode,
                MessageSet = (uint) msgSet
            };
        }

        /// <summary>
        ///     Create DacssEvtGeneralMessage for the give device description for notification purpose
        /// </summary>
        public static DacssEvtGeneralMessage CreateUpnpFoundEvent(DeviceDescription deviceDescription) {
            try {
                // Convert.ToUInt32 throws on a non-numeric, negative or overflowing model or
                // serial number, for example "abc" or "-1"; a null string converts to 0.
                UInt32 modelNumber = Convert.ToUInt32(deviceDescription.ModelNumber);
                UInt32 serialNumber = Convert.ToUInt32(deviceDescription.SerialNumber);

                // The device model and serial are stored in the matrix fields, and the device
                // fields stay zero.
                return new DacssEvtGeneralMessage {
                    MessageCode = UpnpFoundCode,
                    MessageSet = deviceDescription.MessageSetCode,
                    MatrixModel = modelNumber,
                    MatrixSerial = serialNumber,
                    Key = deviceDescription.ToString(),
                    Message = deviceDescription.SaveToXmlString(),
                    Description = deviceDescription.ToString()
                };
            } catch (Exception exception) {
                // The error is logged and then rethrown with its stack intact, so callers still
                // see why the event could not be built.
                SystemLogger.Instance.LogError(exception);
                // No event is returned on failure, so a device with an unparsable description
                // produces no found, lost or comm-fail event.
                throw;
            }
        }

        /// <summary>
        ///     Create DacssEvtGeneralMessage for the give device description for notification purpose
        /// </summary>
        public static DacssEvtGeneralMessage CreateUpnpLostEvent(DeviceDescription deviceDescription) {
            // The lost event reuses the found-event construction, so it carries the same key,
            // payload and conversion failures, with only the code changed.
            DacssEvtGeneralMessage dacssEvtGeneralMessage = CreateUpnpFoundEvent(deviceDescription);
            dacssEvtGeneralMessage.MessageCode = UpnpLostCode;
            return dacssEvtGeneralMessage;
        }

        /// <summary>
        ///     Create DacssEvtGeneralMessage for the communication failed with the device
        /// </summary>
        public static DacssEvtGeneralMessage CreateMatrixCommFailEvent(DeviceDescription deviceDescription) {
            // Built from the found event, so this also throws when the model or serial number
            // cannot be converted.
            DacssEvtGeneralMessage dacssEvtGeneralMessage = CreateUpnpFoundEvent(deviceDescription);
            dacssEvtGeneralMessage.MessageCode = MatrixCommFailCode;
            // The XML payload is replaced with readable text; for example, a device named "Reader"
            // with serial "42" gives "Can't establish primary command port with Reader(42).".
            dacssEvtGeneralMessage.Message = "Can't establish primary command port with " +
                                             deviceDescription.FriendlyName + "(" +
                                             deviceDescription.SerialNumber + ").";
            return dacssEvtGeneralMessage;
        }
    }
}
