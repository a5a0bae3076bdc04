/*
 * Moves commands between connections as byte payloads. MxMessageDataContract carries raw message
 * bytes with a connection id and timestamp across the service boundary. MxMessageServiceContract
 * decodes those bytes into an MxMessage, hands it to a transform sender, and encodes the reply
 * into a new contract. MxMessageSeries stores an ordered mix of messages and begin/end scope
 * controls, and turns them into tagged hex strings for XML persistence and back again. The
 * attributes, header, factory and TransmitableMessage describe, frame and create individual
 * messages.
 */
using System;
using System.Collections.Generic;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Interfaces;
using System.Runtime.Serialization;
using System.Reflection;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// Defines the MxMessageDataContract class.
    /// </summary>
    [DataContract]
    public class MxMessageDataContract
    {
        /// <summary>
        /// Backing fields for the three DataMember properties, which are the members the data
        /// contract serializer sends.
        /// </summary>
        private uint _connectionId;
        private DateTime _timestamp;
        private byte[] _messageData;

        /// <summary>
        /// MessageData stays null here. The data contract serializer does not run constructors when
        /// it rebuilds an instance, so these defaults apply only to objects created in code.
        /// </summary>
        public MxMessageDataContract()
        {
            ConnectionId = 0;
            Timestamp = DateTime.UtcNow;
        }

        public MxMessageDataContract(
            uint connectionId,
            DateTime timestamp,
            byte[] messageData)
        {
            ConnectionId = connectionId;
            Timestamp = timestamp;
            MessageData = messageData;
        }

        [DataMember]
        public uint ConnectionId
        {
            get { return _connectionId; }
            set { _connectionId = value; }
        }

        [DataMember]
        public DateTime Timestamp
        {
            get { return _timestamp; }
            set { _timestamp = value; }
        }

        [DataMember]
        public byte[] MessageData
        {
            get { return _messageData; }
            set { _messageData = value; }
        }
    }

    /// <summary>
    /// Defines the MxMessageDescriptionAttribute class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MxMessageDescriptionAttribute : Attribute
    {
        /// <summary>
        /// Holds a message class's type, set, numeric id, label and timeout. FindByCommand in
        /// TransmitableMessage matches commands against MessageId.
        /// </summary>
        public MxMessageDescriptionAttribute(
            MxMessageTypes messageType,
            MxMessageSets messageSet,
            uint messageId,
            string shortDescription,
            uint secondsTimeout = 0)
        {
            MessageType = messageType;
            MessageSet = messageSet;
            MessageId = messageId;
            ShortDescription = shortDescription;
            SecondsTimeout = secondsTimeout;
        }

        public MxMessageTypes MessageType { get; private set; }
        public MxMessageSets MessageSet { get; private set; }
        public uint MessageId { get; private set; }
        public string ShortDescription { get; private set; }
        public uint SecondsTimeout { get; private set; }

        public override string ToString()
        {
            // For example, a type value X with description "Ping" gives "X: Ping".
            return string.Format("{0}: {1}", this.MessageType, this.ShortDescription);
        }
    }

    /// <summary>
    /// Defines the MxMessageFactory class.
    /// </summary>
    public class MxMessageFactory : IMxMessageFactory
    {
        public MxMessageFactory() { }

        /// <summary>
        /// Builds the reply from the request's Cmd and Seq so the response carries the same command
        /// and sequence number as the request. A null request throws before the header is touched.
        /// </summary>
        public MxMessage ResponseOf(MxMessage mxMsg)
        {
            if (mxMsg == null)
            {
                throw new DacssExceptionNullValue("mxMsg");
            }
            MxMessageHeader mxMsgHeader = mxMsg.Header;
            return MxMessage.FactoryResponseOf(mxMsgHeader.Cmd, mxMsgHeader.Seq);
        }

        /// <summary>
        /// Decodes only the header from the raw bytes rather than the whole message, then pairs the
        /// response the same way as the overload above.
        /// </summary>
        public MxMessage ResponseOf(ByteVector data)
        {
            MxMessageHeader mxMsgHeader = MxMessage.HeaderOf(data);
            return MxMessage.FactoryResponseOf(mxMsgHeader.Cmd, mxMsgHeader.Seq);
        }

        public MxMessage MessageOf(uint commandId)
        {
            return MxMessage.Factory(commandId);
        }
    }

    /// <summary>
    /// Defines the MxMessageHeader class.
    /// </summary>
    public class MxMessageHeader
    {
        /// <summary>
        /// Header fields in wire order: length, command, sequence. ToObject and ToByteVector both
        /// depend on this order.
        /// </summary>
        private uint _len;
        private uint _cmd;
        private uint _seq;

        public MxMessageHeader()
        {
        }

        public MxMessageHeader(
            uint len,
            uint cmd,
            uint seq)
            : this()
        {
            _len = len;
            _cmd = cmd;
            _seq = seq;
        }

        /// <summary>
        /// Reads the three fields in order from startIndex. startIndex then returns the cursor
        /// position just past the header, so the caller can continue reading the body from there.
        /// </summary>
        public void ToObject(ByteVector bv, ref int startIndex)
        {
            bv.Cursor = startIndex;
            int nextValPos = bv.Read(ref _len);
            nextValPos = bv.Read(ref _cmd);
            nextValPos = bv.Read(ref _seq);
            startIndex = bv.Cursor;
        }

        /// <summary>
        /// Writes len, cmd and seq at the current cursor. It then overwrites the first field with
        /// the vector's total length at that moment, so whatever was in Len is replaced. Any
        /// failure, including the null check, is rethrown wrapped in a DacssException.
        /// </summary>
        public int ToByteVector(ByteVector bv)
        {
            try {
                if (bv == null) { throw new DacssExceptionNullValue("bv");  }
                int startPos = bv.Cursor;
                bv.Replace(_len);
                bv.Replace(_cmd);
                bv.Replace(_seq);
                // count is how far the three writes moved the cursor. If each uint takes four
                // bytes on an empty vector at cursor 0, count is 12 and 12 is also the length
                // stored at position 0.
                int count = bv.Cursor - startPos;
                // The stored length covers only bytes already in the vector. Bytes appended later
                // are not counted unless the header is written again.
                bv.Replace((uint)bv.Length, startPos);
                // The positional write above may leave the cursor somewhere else. Restoring it
                // here makes the next write continue right after the header.
                bv.Cursor = startPos + count;
                return count;
            }
            catch(Exception ex) {
                throw new DacssException(string.Format("MxMessageHeader.ToByteVector(...) exception: {0}", ex.Message), ex);
            }
        }

        public uint Len { get { return _len; } set { _len = value; } }
        public uint Cmd { get { return _cmd; } set { _cmd = value; } }
        public uint Seq { get { return _seq; } set { _seq = value; } }
    }

    /// <summary>
    /// Defines the MxMessageIdDescriptionAttribute class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class MxMessageIdDescriptionAttribute : Attribute
    {
        /// <summary>
        /// When no description is given, ShortDescription is "N/A" and ToString gives "set: N/A".
        /// </summary>
        public MxMessageIdDescriptionAttribute(MxMessageSets messageSet, string shortDescription = "N/A")
        {
            MessageSet = messageSet;
            ShortDescription = shortDescription;
        }

        public MxMessageSets MessageSet { get; private set; }

        public string ShortDescription { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: {1}", this.MessageSet, this.ShortDescription);
        }
    }

    /// <summary>
    /// Defines the MxMessageValueDisplayFormattingAttribute class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class MxMessageValueDisplayFormattingAttribute : System.Attribute
    {
        /// <summary>
        /// Chains to the one-argument constructor so the null check on formattingType runs in both
        /// cases. With that constructor alone, ValueFormat stays null.
        /// </summary>
        public MxMessageValueDisplayFormattingAttribute(
            string valueFormat,
            Type formattingType) : this(formattingType)
        {
            ValueFormat = valueFormat;
        }

        public MxMessageValueDisplayFormattingAttribute(Type formattingType)
        {
            if (formattingType == null) { throw new ArgumentNullException("formattingType"); }
            FormattingType = formattingType;
        }

        public Type FormattingType { get; private set; }
        public string ValueFormat { get; private set; }
    }

    /// <summary>
    /// Defines the MxMessageControlBase class.
    /// </summary>
    public class MxMessageControlBase : ICloneable
    {
        /// <summary>
        /// Both fields are readonly. The Find methods in MxMessageSeries look entries up by
        /// ControlId.
        /// </summary>
        private readonly SeriesEntryTypes _messgeControlType;
        private readonly Guid _controlId;

        /// <summary>
        /// Each call gets a fresh Guid, so two entries built this way never share a ControlId.
        /// </summary>
        public MxMessageControlBase(SeriesEntryTypes messgeControlType)
            : this(messgeControlType, Guid.NewGuid())
        {
        }

        public MxMessageControlBase(SeriesEntryTypes messgeControlType, Guid controlId)
        {
            _controlId = controlId;
            _messgeControlType = messgeControlType;
        }

        /// <summary>
        /// MemberwiseClone is shallow. The copy keeps the same ControlId and entry type, and
        /// reference fields are shared with the original.
        /// </summary>
        public virtual object Clone()
        {
            return this.MemberwiseClone();
        }

        public Guid ControlId
        {
            get { return _controlId; }
        }

        public SeriesEntryTypes MessgeControlType
        {
            get { return _messgeControlType; }
        }

        /// <summary>
        /// Reads an Int32 at offset 0 to choose the concrete class, then decodes the whole object
        /// from offset 0 as that class. Values missing from SeriesEntryTypes throw. A defined value
        /// other than BeginControl or EndControl, such as Message, reaches the default case and
        /// throws as well.
        /// </summary>
        public static MxMessageControlBase Factory(ByteVector bv)
        {
            if (bv == null) { throw new DacssExceptionNullValue("bv"); }
            int iScopeEntryType = bv.PeekInt32(0);
            if (! Enum.IsDefined(typeof(SeriesEntryTypes), iScopeEntryType))
            {
                throw new DacssException("The iScopeEntryType enum value={0} doesn't exist in SeriesEntryTypes", iScopeEntryType);
            }
            SeriesEntryTypes scopeEntryType = (SeriesEntryTypes)iScopeEntryType;
            Type type = null;
            switch (scopeEntryType)
            {
                case SeriesEntryTypes.BeginControl:
                    type = typeof(MxMessageBeginScope);
                    break;

                case SeriesEntryTypes.EndControl:
                    type = typeof(MxMessageEndScope);
                    break;

                default:
                    throw new DacssExceptionUnhandledCase(
                        "The scopeEntryType is not a handled scoped entry.  Expected BeginControl or EndControl",
                        scopeEntryType);
            }
            return (MxMessageControlBase)bv.PeekObject(0, type);
        }

        /// <summary>
        /// Writes this object at the cursor. The return value is how far the cursor moved. An empty
        /// vector after the write is treated as a failure.
        /// </summary>
        public virtual int ToByteVector(ByteVector bv)
        {
            if (bv == null) { throw new DacssExceptionNullValue("bv"); }
            int startPos = bv.Cursor;
            bv.Replace(this);
            if (bv.Length <= 0)
            {
               throw new DacssExceptionInvalidValue("bv.Length", "The Replace returned an emoty byte vector");

            }
            return bv.Cursor - startPos;
        }
    }

    /// <summary>
    /// Defines the MxMessageBeginScope class.
    /// </summary>
    public class MxMessageBeginScope : MxMessageControlBase
    {
        /// <summary>
        /// A new begin scope starts with RepeatTimes 1, no pause and an empty description.
        /// </summary>
        private uint _millisecondsPauseBeforeExecution;
        private uint _repeatTimes = 1;
        private string _description = string.Empty;

        public MxMessageBeginScope()
            : base(SeriesEntryTypes.BeginControl)
        {
        }

        public uint RepeatTimes
        {
            get { return _repeatTimes; }
            set { _repeatTimes = value; }
        }

        public uint MillisecondsPauseBeforeExecution
        {
            get { return _millisecondsPauseBeforeExecution; }
            set { _millisecondsPauseBeforeExecution = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public override string ToString()
        {
            return string.Format("MxMessageBeginScope(RepeatTimes={0},MillisecondsPauseBeforeExecution={1},Description={2})", this.RepeatTimes, this.MillisecondsPauseBeforeExecution, this.Description);
        }
    }

    /// <summary>
    /// Defines the MxMessageEndScope class.
    /// </summary>
    public class MxMessageEndScope : MxMessageControlBase
    {
        /// <summary>
        /// Built without arguments, an end scope gets a fresh ControlId. Because this constructor
        /// is private, code outside the class must pass an id through the public constructor.
        /// </summary>
        private MxMessageEndScope() : this(Guid.NewGuid())
        {
        }

        public MxMessageEndScope(Guid controlId) : base(SeriesEntryTypes.EndControl, controlId)
        {
        }

        public override string ToString()
        {
            return string.Format("MxMessageEndScope(void)");
        }
    }

    /// <summary>
    /// Defines the MxMessageSeries class.
    /// </summary>
    [Serializable]
    public class MxMessageSeries : ObjectXmlSerializable<MxMessageSeries> {
        /// <summary>
        /// _series holds MxMessage and MxMessageControlBase objects in order. _seriesStrings is
        /// their persisted form and is filled only around save and load.
        /// </summary>
        private string _name = string.Empty;
        private string _description = string.Empty;
        private List<string> _seriesStrings = new List<string>();
        private List<object> _series = new List<object>();

        public MxMessageSeries()
            : base(null)
        {
        }

        /// <summary>
        /// Encodes every item into a pooled vector, puts its entry type at the front, and stores
        /// the result as one hex string. For example, a begin scope becomes hex of [BeginControl as
        /// Int32][encoded object]. Items that are not control entries go down the Message branch.
        /// </summary>
        protected override void PreSave() {
            base.PreSave();
            this.SeriesStrings.Clear();
            foreach (object item in this._series) {
                ByteVector bv = PoolableObject<ByteVector>.Factory();
                SeriesEntryTypes sType = GetEntryType(item);
                switch (sType) {
                    case SeriesEntryTypes.Message: {
                            AsMxMessage(item).ToByteVector(bv);
                            break;
                        }
                    case SeriesEntryTypes.BeginControl:
                    case SeriesEntryTypes.EndControl: {
                            AsMxMessageControlBase(item).ToByteVector(bv);
                            break;
                        }
                    default: {
                            throw new DacssExceptionUnhandledCase(
                                "The serieEntyType is not a handled type.",
                                sType);
                        }
                }
                // This tag lets PostLoad choose a decoder. PostLoad strips exactly four bytes, so
                // the tag must stay an Int32 at position 0.
                bv.Insert((int)sType, 0);
                this.SeriesStrings.Add(bv.ToHexString());
                PoolableObject<ByteVector>.Recycle(ref bv);
            }
        }

        /// <summary>
        /// Empties the strings after saving, so between saves only Series holds the data.
        /// </summary>
        protected override void PostSave() {
            base.PostSave();
            this.SeriesStrings.Clear();
        }

        /// <summary>
        /// Reverses PreSave. For each string it parses the hex, reads the Int32 tag, removes those
        /// four bytes and decodes the rest with the matching factory. Decoded items are appended to
        /// Series without clearing it first, so any items already there stay ahead of the loaded
        /// ones.
        /// </summary>
        protected override void PostLoad() {
            base.PostLoad();
            foreach (string strBv in this.SeriesStrings) {
                ByteVector bv = ByteVector.FactoryParseHex(strBv);
                SeriesEntryTypes sType = (SeriesEntryTypes)bv.PeekInt32(0);
                bv.Remove(0, 4);
                switch (sType) {
                    case SeriesEntryTypes.Message: {
                            MxMessage mxMsg = MxMessage.Factory(bv);
                            this.Series.Add(mxMsg);
                            break;
                        }
                    case SeriesEntryTypes.BeginControl:
                    case SeriesEntryTypes.EndControl: {
                            MxMessageControlBase cTMsg = MxMessageControlBase.Factory(bv);
                            this.Series.Add(cTMsg);
                            break;
                        }
                    default: {
                            throw new DacssExceptionUnhandledCase(
                                "The serieEntyType is not a handled type.",
                                sType);
                        }
                }
                PoolableObject<ByteVector>.Recycle(ref bv);
            }
            this.SeriesStrings.Clear();
        }

        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        public string Description {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// This list is public and not ignored, so the XML serializer persists these strings
        /// instead of Series.
        /// </summary>
        public List<string> SeriesStrings {
            get { return _seriesStrings; }
            set { _seriesStrings = value; }
        }

        /// <summary>
        /// Series holds untyped objects the XML serializer cannot write. It is skipped here and
        /// rebuilt from SeriesStrings in PostLoad.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public List<object> Series {
            get { return _series; }
            set { _series = value; }
        }

        /// <summary>
        /// Returns a new list the same length as Series, with each item replaced by its Clone().
        /// The first item that is not ICloneable throws. Control entries clone shallowly, so a
        /// begin scope and its copy share a ControlId.
        /// </summary>
        public List<object> CloneSeries()
        {
            List<object> list = new List<object>(this._series);
            for (int i = 0; i < list.Count; i++) {
                ICloneable cloneable = list[i] as ICloneable;
                if (cloneable != null)
                {
                    list[i] = cloneable.Clone();
                }
                else
                {
                    throw new DacssException("Expected item in series to be of type(ICloneable)");
                }
            }
            return list;
        }

        public MxMessageBeginScope FindMxMessageBeginScope(Guid controlId)
        {
            return FindMxMessageBeginScope(controlId, this.Series);
        }

        /// <summary>
        /// Searches only MxMessageBeginScope items and returns the first whose ControlId matches,
        /// or null. Other entry types with the same id are ignored. A null list throws.
        /// </summary>
        public static MxMessageBeginScope FindMxMessageBeginScope(Guid controlId, List<object> series) {
            if (series == null) {
                throw new DacssExceptionNullValue("series");
            }
            Predicate<object> predicate = delegate(object item) {
                if (MxMessageSeries.IsMxMessageBeginScope(item)) {
                    return (MxMessageSeries.AsMxMessageBeginScope(item).ControlId == controlId);
                }
                return false;
            };
            return series.Find(predicate) as MxMessageBeginScope;
        }

        public MxMessageEndScope FindMxMessageEndScope(Guid controlId) {
            return FindMxMessageEndScope(controlId, this.Series);
        }

        /// <summary>
        /// Same search as the begin-scope version, but over MxMessageEndScope items only.
        /// </summary>
        public static MxMessageEndScope FindMxMessageEndScope(Guid controlId, List<object> series) {
            if (series == null) {
                throw new DacssExceptionNullValue("series");
            }
            Predicate<object> predicate = delegate(object item) {
                if (MxMessageSeries.IsMxMessageEndScope(item)) {
                    return (MxMessageSeries.AsMxMessageEndScope(item).ControlId == controlId);
                }
                return false;
            };
            return series.Find(predicate) as MxMessageEndScope;
        }

        public static bool IsMxMessageBeginScope(object item)
        {
            return item is MxMessageBeginScope;
        }

        public static MxMessageBeginScope AsMxMessageBeginScope(object item)
        {
            return item as MxMessageBeginScope;
        }

        public static bool IsMxMessageEndScope(object item)
        {
            return item is MxMessageEndScope;
        }

        public static MxMessageEndScope AsMxMessageEndScope(object item)
        {
            return item as MxMessageEndScope;
        }

        public static bool IsMxMessageControlBase(object item)
        {
            return item is MxMessageControlBase;
        }

        public static MxMessageControlBase AsMxMessageControlBase(object item)
        {
            return item as MxMessageControlBase;
        }

        public static bool IsMxMessage(object item)
        {
            return item is MxMessage;
        }

        public static MxMessage AsMxMessage(object item)
        {
            return item as MxMessage;
        }

        /// <summary>
        /// Anything that is not a control entry, including null, is reported as Message. PreSave
        /// relies on this when it chooses the Message branch.
        /// </summary>
        public static SeriesEntryTypes GetEntryType(object item)
        {
            if (!IsMxMessageControlBase(item))
            {
                return SeriesEntryTypes.Message;
            }
            return AsMxMessageControlBase(item).MessgeControlType;
        }
    }

    /// <summary>
    /// Defines the MxMessageServiceClient class.
    /// </summary>
    public class MxMessageServiceClient : ServiceClientBase<IMxMessageServiceContract>
    {
        /// <summary>
        /// Both constructors pass null as the last base argument and otherwise forward the endpoint
        /// as given.
        /// </summary>
        public MxMessageServiceClient(
            string ipAddress,
            int portNo,
            string serviceName)
            : base(ipAddress, portNo, serviceName, null)
        {
        }

        public MxMessageServiceClient(
            string endPointAddrStr)
            : base(endPointAddrStr, null)
        {
        }

        public override string ToString()
        {
            return string.Format("MxMessageServiceClient({0})", this.EndPointAddrStr);
        }
    }

    /// <summary>
    /// Defines the MxMessageServiceContract abstract class.
    /// </summary>
    public abstract class MxMessageServiceContract : IMxMessageServiceContract
    {
        /// <summary>
        /// One pooled vector is shared by every Send call on this instance. The lock in Send keeps
        /// calls from overwriting each other's bytes.
        /// </summary>
        private readonly ByteVector _bv = PoolableObject<ByteVector>.Factory();

        public abstract ITransformSender TransformSender { get; }

        protected MxMessageServiceContract(
            )
            : base()
        {
        }

        /// <summary>
        /// Rejects calls until TransformSender exists. Under the lock it decodes the payload into
        /// an MxMessage, stamps it with the caller's connection id and timestamp, and forwards it.
        /// The reply is encoded into a new data contract.
        /// </summary>
        public MxMessageDataContract Send(
            uint connectionId,
            DateTime timestamp,
            byte[] message)
        {
            if (this.TransformSender == null)
            {
                throw new DacssExceptionNullValue("The service(" + this.GetType() + ") is not ready to accept connections. You should wait until OnReady() is calledl");
            }

            lock (this._bv) {
                ByteVector bv = this._bv.Clear();
                bv.Append(message);
                MxMessage mxMsg = MxMessage.Factory(this._bv);
                mxMsg.ConnectionId = connectionId;
                mxMsg.Timestamp = timestamp;
                MxMessage mxMsgResponse;
                int errCode = this.TransformSender.Send(mxMsg, out mxMsgResponse);
                // When the sender returns no reply, a response is built from the request's Cmd and
                // Seq. The sender's error code is stored on it as a short.
                if (mxMsgResponse == null) {
                    mxMsgResponse = MxMessage.FactoryResponseOf(mxMsg.Header.Cmd, mxMsg.Header.Seq);
                    mxMsgResponse.ConnectionId = mxMsg.ConnectionId;
                    (mxMsgResponse as MxResponseMessage).ErrorCode = (short)errCode;
                }
                // The request bytes are no longer needed once mxMsg exists, so the same buffer is
                // reused for the reply.
                bv = this._bv.Clear();
                mxMsgResponse.ToByteVector(this._bv);
                // The reply bytes are taken while the lock is still held, before another call can
                // clear the shared vector.
                byte[] resultMessage = this._bv.PeekBytes();

                // The timestamp comes from the response object. It is the request's timestamp only
                // if the sender's reply or the fallback response set it that way.
                return new MxMessageDataContract(mxMsgResponse.ConnectionId, mxMsgResponse.Timestamp, resultMessage);
            }
        }
    }

    /// <summary>
    /// Defines the MxMessageServiceHost generic class.
    /// </summary>
    public class MxMessageServiceHost<T> : ServiceHostBase<T,IMxMessageServiceContract>
    {
        public MxMessageServiceHost() : base()
        {
        }

        /// <summary>
        /// Builds the endpoint from address, port and service name, then opens it like the Uri
        /// overload. Both overloads return this host for chaining, and maxConnections defaults to
        /// 1.
        /// </summary>
        public MxMessageServiceHost<T> Open(
            string ipAddress,
            int portNo,
            string serviceName,
            int maxConnections = 1)
        {
            var webService = Open(
                ServiceHostBase<T, IMxMessageServiceContract>.WebServiceEndpoint(
                  ipAddress,
                  portNo,
                  serviceName),
                  maxConnections);

            return this;
        }

        public MxMessageServiceHost<T> Open(
            System.Uri endpointServiceUrl,
            int maxConnections = 1)
        {
            // The last two base arguments are passed as null.
            var webService = base.Open(
                endpointServiceUrl,
                maxConnections,
                null,
                null);

            return this;
        }
    }

    /// <summary>
    /// Defines the MxResponseMessage abstract class.
    /// </summary>
    public abstract class MxResponseMessage : MxMessage
    {
        /// <summary>
        /// The display attribute names MxResponseMsgErrorCodes as the type used to format this
        /// value.
        /// </summary>
        [MxMessageValueDisplayFormatting(typeof(MxResponseMsgErrorCodes))]
        private short _errorCode;

        protected MxResponseMessage(uint commandId) : base(commandId)
        {
        }

        /// <summary>
        /// Reads the base header first, then the error code right after it. startIndex returns the
        /// position past the error code, so WriteHeader must keep the same order.
        /// </summary>
        public override void ReadHeader(ByteVector bv, ref int startIndex)
        {
            if (bv == null) { throw new DacssExceptionNullValue("bv"); }
            bv.Cursor = startIndex;
            base.ReadHeader(bv, ref startIndex);
            bv.Read(ref _errorCode);
            startIndex = bv.Cursor;
        }

        /// <summary>
        /// Writes the base header and then the error code. The returned count covers both, measured
        /// from startIndex to the final cursor.
        /// </summary>
        public override int WriteHeader(ByteVector bv, int startIndex)
        {
            if (bv == null) { throw new DacssExceptionNullValue("bv"); }
            bv.Cursor = startIndex;
            base.WriteHeader(bv, startIndex);
            bv.Replace(_errorCode);
            return bv.Cursor - startIndex;
        }

        [MxMessageValueDisplayFormatting(typeof(MxResponseMsgErrorCodes))]
        public short ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }
    }

    /// <summary>
    /// Defines the TransmitableMessage class.
    /// </summary>
    public class TransmitableMessage
    {
        /// <summary>
        /// _message is a lazily built sample instance, and _defaultCtor is resolved once and reused
        /// for every new message.
        /// </summary>
        private MxMessage _message;
        private readonly ConstructorInfo _defaultCtor;
        private Type _messageType;
        private MxMessageDescriptionAttribute _messageAttribute;

        /// <summary>
        /// Resolves the type's constructor through ReflectionUtil.GetPrivateDefaultConstructor.
        /// NewMessage later invokes it with no arguments.
        /// </summary>
        public TransmitableMessage(Type type, MxMessageDescriptionAttribute attribute)
        {
            this.MessageType = type;
            this.MessageAttribute = attribute;
            _defaultCtor = ReflectionUtil.GetPrivateDefaultConstructor(type);
        }

        private TransmitableMessage(Type type, MxMessageDescriptionAttribute attribute, ConstructorInfo ctor)
        {
            this.MessageType = type;
            this.MessageAttribute = attribute;
            _defaultCtor = ctor;
        }

        /// <summary>
        /// Reuses the already resolved constructor, so no new reflection lookup happens. The copy
        /// starts with no cached Message.
        /// </summary>
        public TransmitableMessage CloneNew()
        {
            return new TransmitableMessage(MessageType, MessageAttribute, _defaultCtor);
        }

        public Type MessageType
        {
            get { return _messageType; }
            set { _messageType = value; }
        }

        public MxMessageDescriptionAttribute MessageAttribute
        {
            get { return _messageAttribute; }
            set { _messageAttribute = value; }
        }

        /// <summary>
        /// Each call returns a separate new instance. Only the Message property caches one.
        /// </summary>
        public MxMessage NewMessage()
        {
            return (MxMessage)_defaultCtor.Invoke(null);
        }

        /// <summary>
        /// On first read it creates the message, encodes it into a pooled vector and stores the
        /// encoded size in Header.Len. Later reads return that same object. Setting null makes the
        /// next read rebuild and re-measure it.
        /// </summary>
        public MxMessage Message
        {
            get {
                if (_message == null) { 
                    _message = NewMessage(); 
                    ByteVector bv = PoolableObject<ByteVector>.Factory();
                    _message.Header.Len = (uint)_message.ToByteVector(bv);
                    PoolableObject<ByteVector>.Recycle(ref bv);
                }
                return _message;
            }
            set { _message = value; }
        }

        public override string ToString()
        {
            return MessageType.Name;
        }

        /// <summary>
        /// Accepts every non-null entry, so it can serve as a match-all filter. A null entry
        /// throws.
        /// </summary>
        public static bool AllMessagesPredicate(TransmitableMessage tmsg)
        {
            if( tmsg == null ) { 
                throw new DacssExceptionNullValue("tmsg"); 
            }
            return true;
        }

        /// <summary>
        /// Matches entries whose attribute MessageId equals command, using EnumerableUtil.Find to
        /// pick the result. A null collection throws.
        /// </summary>
        public static TransmitableMessage FindByCommand(IEnumerable<TransmitableMessage> collection, uint command)
        {
            if( collection == null ) { throw new DacssExceptionNullValue("collection"); }
            return EnumerableUtil.Find<TransmitableMessage>(collection, new Predicate<TransmitableMessage>((c) => { return c.MessageAttribute.MessageId == command; }));
        }
    }
}
