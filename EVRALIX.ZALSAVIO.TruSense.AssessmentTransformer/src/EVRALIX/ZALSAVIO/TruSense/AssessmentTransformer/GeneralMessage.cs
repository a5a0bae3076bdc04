/*
 * Carries a single message record made of a time, a 16-bit code, a device id and text.
 */
namespace EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer
{
    public class GeneralMessage
    {
        public uint Time { get; set; } = 0;
        public ushort MessageCode { get; set; } = 0;
        public uint DeviceId { get; set; } = 0;
        /// <summary>
        /// Defaults to an empty string rather than null, but the full constructor stores whatever
        /// it is passed, including null.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        public GeneralMessage() { }

        public GeneralMessage(uint time, ushort messageCode, uint deviceId, string message)
        {
            Time = time;
            MessageCode = messageCode;
            DeviceId = deviceId;
            Message = message;
        }
    }

}
