namespace EVRALIX.ZALSAVIO.Common.Framework.Communication {
    using System;

    #region dACSS Related Messages

    #region Connection Status

    /// <summary>
    ///     Response carrying the connection status
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Dacss, 16780549, "Connect status", 0)]
    public class DacssRspConnectionStatus : MxResponseMessage {
        #region Instance Variables

        /// <summary>
        ///     xml data
        /// </summary>
        private string mData = String.Empty;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public DacssRspConnectionStatus() : base(16780549) {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="data">xml data</param>
        public DacssRspConnectionStatus(string data) : this() {
            // The payload is stored verbatim; no XML parsing or validation happens here, so
            // malformed or null data passes through.
            mData = data;
        }

        #endregion

        #region Public Variables

        /// <summary>
        ///     xml data
        /// </summary>
        public string Data {
            // The setter allows replacing the payload after construction, for example when a
            // serializer fills the object through the parameterless constructor.
            get { return mData; }
            set { mData = value; }
        }

        #endregion
    }

    #endregion

    #region Messaging

    /// <summary>
    ///     Command to send a general message
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Command, MxMessageSets.Dacss, 3335,
                          "Command to do some action - usually directed to the controller", 2)]
    public class DacssCmdGeneralMessage : MxCommandMessage {
        #region Instance Variables

        /// <summary>
        ///     What message set the message is for
        /// </summary>
        private uint mMessageSet = 7;

        /// <summary>
        ///     User code from the sender
        /// </summary>
        private int mUserCode;

        /// <summary>
        ///     String containing the payload of the message - can be XML, etc.
        /// </summary>
        private string mMessage = String.Empty;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public DacssCmdGeneralMessage() : base(3335) {
        }

        /// <param name="messageSet">The message set indicating the type of data for the message</param>
        /// <param name="userCode">User code from the sender</param>
        /// <param name="message">String containing payload of the message, can be XML if defined by user</param>
        public DacssCmdGeneralMessage(uint messageSet, int userCode, string message) : this() {
            // The messageSet argument overrides the default of 7 used by the parameterless
            // constructor; pass the set explicitly when the payload belongs to another set.
            mMessageSet = messageSet;
            // The user code is opaque to this class and is carried unchanged so the sender can
            // match replies.
            mUserCode = userCode;
            // A null message is stored as null, not converted back to String.Empty.
            mMessage = message;
        }

        #endregion

        #region Public Variables

        /// <summary>
        ///     Message set of the incoming message
        /// </summary>
        public uint MessageSet {
            // MessageSet is a uint rather than MxMessageSets, so any numeric value is accepted,
            // including ones with no named set.
            get { return mMessageSet; }
            set { mMessageSet = value; }
        }

        /// <summary>
        ///     User code from the sender
        /// </summary>
        public int UserCode {
            get { return mUserCode; }
            set { mUserCode = value; }
        }

        /// <summary>
        ///     String containing the payload of the message - can be XML, etc.
        /// </summary>
        public string Message {
            get { return mMessage; }
            set { mMessage = value; }
        }

        #endregion
    }

    /// <summary>
    ///     Response for a general message
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Dacss, 16780551, "General message response", 0)]
    public class DacssRspGeneralMessage : MxResponseMessage {
        #region Instance Variables

        /// <summary>
        ///     What message set the message is for
        /// </summary>
        private uint mMessageSet = 7;

        /// <summary>
        ///     User code from the sender
        /// </summary>
        private int mUserCode;

        /// <summary>
        ///     String containing the payload of the message - can be XML, etc.
        /// </summary>
        private string mMessage = String.Empty;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public DacssRspGeneralMessage() : base(16780551) {
        }

        /// <param name="messageSet">Message set for the general message</param>
        /// <param name="userCode">User code</param>
        /// <param name="message">Message</param>
        public DacssRspGeneralMessage(uint messageSet, int userCode, string message) : this() {
            // Mirrors the command's fields so a response can echo the message set and user code of
            // the command it answers.
            mMessageSet = messageSet;
            mUserCode = userCode;
            mMessage = message;
        }

        #endregion

        #region Public Variables

        /// <summary>
        ///     Message set of the incoming message
        /// </summary>
        public uint MessageSet {
            // Without the full constructor this stays at the default set 7 even if the command
            // used another set.
            get { return mMessageSet; }
            set { mMessageSet = value; }
        }

        /// <summary>
        ///     User code from the sender
        /// </summary>
        public int UserCode {
            get { return mUserCode; }
            set { mUserCode = value; }
        }

        /// <summary>
        ///     String containing the payload of the message - can be XML, etc.
        /// </summary>
        public string Message {
            get { return mMessage; }
            set { mMessage = value; }
        }

        #endregion
    }

    /// <summary>
    ///     Event for a general message
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Response, MxMessageSets.Dacss, 268438793,
                          "Events from the dacss", 0)]
    public class DacssEvtGeneralMessage : MxResponseMessage {
        /// <summary>
        ///     Message id of this event (the attribute's), for switches on a command id
        /// </summary>
        public const uint COMMAND_CODE = 268438793;

        #region Instance Variables

        /// <summary>
        ///     What message set the message is for
        /// </summary>
        private uint mMessageSet = 7;

        /// <summary>
        ///     The time that the event occurred
        /// </summary>
        [MxMessageValueDisplayFormatting(typeof (EVRALIX.Common.TimeT))]
        private uint mTime;

        /// <summary>
        ///     The message code
        /// </summary>
        [MxMessageValueDisplayFormatting(typeof (DacssEvtGeneralMessageCode))]
        private short mMessageCode;

        /// <summary>
        ///     The model number of the involved matrix or protocol, if required
        /// </summary>
        private uint mMatrixModel;

        /// <summary>
        ///     The serial number of the involved matrix or protocol, if required
        /// </summary>
        private uint mMatrixSerial;

        /// <summary>
        ///     The model number of the involved device, if required
        /// </summary>
        private uint mDeviceModel;

        /// <summary>
        ///     The serial number of the involved device, if required
        /// </summary>
        private uint mDeviceSerial;

        /// <summary>
        ///     A unique identifier for the event if required
        /// </summary>
        private string mKey = String.Empty;

        /// <summary>
        ///     An optional description of the event
        /// </summary>
        private string mDescription = String.Empty;

        /// <summary>
        ///     String containing the payload of the message - can be XML, etc.
        /// </summary>
        private string mMessage = String.Empty;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public DacssEvtGeneralMessage() : base(COMMAND_CODE) {
        }

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="messageSet">Message set of this message.</param>
        /// <param name="time">The time that the event occurred</param>
        /// <param name="messageCode">Code of this message - may or may not be used.</param>
        /// <param name="matrixModel">The model number of the involved matrix or protocol, if required</param>
        /// <param name="matrixSerial">The serial number of the involved matrix or protocol, if required</param>
        /// <param name="deviceModel">The model number of the involved device, if required</param>
        /// <param name="deviceSerial">The serial number of the involved device, if required</param>
        /// <param name="key">A unique identifier for the event if required</param>
        /// <param name="description">An optional description of the event</param>
        /// <param name="message">The message payload</param>
        public DacssEvtGeneralMessage(uint messageSet, uint time, short messageCode, uint matrixModel,
                                      uint matrixSerial, uint deviceModel, uint deviceSerial, string key,
                                      string description, string message) : this() {
            // All numeric fields default to zero when the parameterless constructor is used; zero
            // model or serial values mean the field was not filled.
            mMessageSet = messageSet;
            // Time is an unsigned count shown through the TimeT formatter; the value is not
            // converted here.
            mTime = time;
            // The message code is a short; the factory methods in MxDefUtil use values such as
            // 15210 to 15223, all within its range.
            mMessageCode = messageCode;
            // The matrix model and serial are filled only for events that involve a matrix or
            // protocol; other events leave them at zero.
            mMatrixModel = matrixModel;
            mMatrixSerial = matrixSerial;
            mDeviceModel = deviceModel;
            mDeviceSerial = deviceSerial;
            // Key is meant to identify the event uniquely, but nothing here enforces uniqueness.
            mKey = key;
            mDescription = description;
            // The payload may be XML, such as the device description saved by
            // CreateUpnpFoundEvent, or plain text.
            mMessage = message;
        }

        #endregion

        #region Public Variables

        /// <summary>
        ///     Message set of the incoming message
        /// </summary>
        public uint MessageSet {
            get { return mMessageSet; }
            set { mMessageSet = value; }
        }

        /// <summary>
        ///     The time that the event occurred
        /// </summary>
        [MxMessageValueDisplayFormatting(typeof (EVRALIX.Common.TimeT))]
        public uint Time {
            // The attribute on both the field and the property makes display tools format the raw
            // value as a time.
            get { return mTime; }
            set { mTime = value; }
        }

        /// <summary>
        ///     The message code
        /// </summary>
        [MxMessageValueDisplayFormatting(typeof (DacssEvtGeneralMessageCode))]
        public short MessageCode {
            // The formatter attribute names the code through DacssEvtGeneralMessageCode when
            // displayed; the stored value stays a plain short.
            get { return mMessageCode; }
            set { mMessageCode = value; }
        }

        /// <summary>
        ///     The model number of the involved matrix or protocol, if required
        /// </summary>
        public uint MatrixModel {
            get { return mMatrixModel; }
            set { mMatrixModel = value; }
        }

        /// <summary>
        ///     The serial number of the involved matrix or protocol, if required
        /// </summary>
        public uint MatrixSerial {
            get { return mMatrixSerial; }
            set { mMatrixSerial = value; }
        }

        /// <summary>
        ///     The model number of the involved device, if required
        /// </summary>
        public uint DeviceModel {
            get { return mDeviceModel; }
            set { mDeviceModel = value; }
        }

        /// <summary>
        ///     The serial number of the involved device, if required
        /// </summary>
        public uint DeviceSerial {
            get { return mDeviceSerial; }
            set { mDeviceSerial = value; }
        }

        /// <summary>
        ///     A unique identifier for the event, if required
        /// </summary>
        public string Key {
            get { return mKey; }
            set { mKey = value; }
        }

        /// <summary>
        ///     An optional description of the event
        /// </summary>
        public string Description {
            get { return mDescription; }
            set { mDescription = value; }
        }

        /// <summary>
        ///     String containing the payload of the message - can be XML, etc.
        /// </summary>
        public string Message {
            get { return mMessage; }
            set { mMessage = value; }
        }

        #endregion
    }

    #endregion

    #region Event Logging

    /// <summary>
    ///     Command to send a log message
    /// </summary>
    [MxMessageDescription(MxMessageTypes.Command, MxMessageSets.Dacss, 3336, "Log message", 2)]
    public class DacssSystemLog : MxCommandMessage {
        #region Instance Variables

        /// <summary>
        ///     User code from the sender
        /// </summary>
        private int mUserCode;

        /// <summary>
        ///     String containing the payload of the message - can be XML, etc.
        /// </summary>
        private string mUserStr = String.Empty;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public DacssSystemLog() : base(3336) {
        }

        /// <param name="userCode">User code from the sender</param>
        /// <param name="userStr">String containing payload of the message, can be XML if defined by user</param>
        public DacssSystemLog(int userCode, string userStr) : this() {
            // The log entry keeps only a user code and a string; its message set comes from the
            // class attribute, not from a field.
            mUserCode = userCode;
            mUserStr = userStr;
        }

        #endregion

        #region Public Variables

        /// <summary>
        ///     User code from the sender
        /// </summary>
        public int UserCode {
            get { return mUserCode; }
            set { mUserCode = value; }
        }

        /// <summary>
        ///     String containing the payload of the message - can be XML, etc.
        /// </summary>
        public string UserStr {
            // The payload is passed through unchanged and may be null if the caller gives null.
            get { return mUserStr; }
            set { mUserStr = value; }
        }

        #endregion
    }

    #endregion

    #endregion
}
