/*
 * Defines the base binary message: a 12-byte header of three uints (length, command id, sequence
 * number) followed by subtype fields, converted to and from a ByteVector by reflection-driven
 * PeekObject and Replace. A lazily built static registry, filled by scanning the program's
 * protocol assemblies for attributed message types and id enums, maps command ids to
 * TransmitableMessage entries. The Factory methods read the command id from raw bytes, create the
 * matching subtype through that registry, then deserialize it from the same start index. Cloning,
 * timeouts, message-set checks and Circ deflate/inflate all build on that serialize, lookup and
 * create path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.Common.Circ;
using EVRALIX.Common.Utilities;
using EVRALIX.Common.Logging;
using System.IO;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
   /// <summary>
   /// Base for all protocol messages; concrete subtypes are found through
   /// MxMessageDescriptionAttribute in the static registry, not by direct construction.
   /// </summary>
   public class MxMessage : IByteVectorSerialization, ICircDeflateInflate, ICloneable
   {
      private MxMessageHeader _header = new MxMessageHeader();

      [XmlIgnore]
      private DateTime _timestamp = DateTime.UtcNow;

      [XmlIgnore]
      private uint _connectionId;

      [XmlIgnore]
      private uint _msgDeviceId;

      /// <summary>
      /// Null until TransmitableMessages first runs its assembly scan; the cached list is then
      /// reused for the process lifetime.
      /// </summary>
      private static List<TransmitableMessage> _transmitableMessages = null;
      /// <summary>
      /// Maps "EnumTypeName.MemberName" to a numeric id; replaced together with the message list by
      /// the same scan.
      /// </summary>
      private static Dictionary<string, uint> _msgIds = new Dictionary<string, uint>();

      /// <summary>
      /// -1 means the setting has not been read yet; MillisecondsTimeout loads it once and caches
      /// it.
      /// </summary>
      private static int _timeoutExtensionSeconds = -1;

      /// <summary>
      /// Header layout: length at 0, command at 4, sequence at 8, so HeaderSize is 12 bytes.
      /// </summary>
      public const int HeaderLenOffset = 0;
      public const int HeaderCmdOffset = HeaderLenOffset + sizeof(uint);
      public const int HeaderSeqOffset = HeaderCmdOffset + sizeof(uint);
      public const int HeaderSize = HeaderSeqOffset + sizeof(uint);

      protected MxMessage(uint commandId)
      {
         _header.Cmd = commandId;
      }

      [Editor(typeof(UI.PropertyUiTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
      public MxMessageHeader Header
      {
         get { return _header; }
         set { _header = value; }
      }

      public object Clone()
      {
         return CloneOf(this);
      }

      /// <summary>
      /// Deep-copies by serializing into a pooled ByteVector and reading a new instance of the same
      /// runtime type back from offset 0. ConnectionId, Timestamp and MsgDeviceId are then set on
      /// the clone directly from the source.
      /// </summary>
      public static MxMessage CloneOf(MxMessage mxMsg)
      {
         if (mxMsg == null)
         {
            throw new DacssExceptionNullValue("mxMsg");
         }

         ByteVector bv = PoolableObject<ByteVector>.Factory();
         mxMsg.ToByteVector(bv);

         MxMessage clone = (MxMessage) bv.PeekObject(0, mxMsg.GetType());
         clone.ConnectionId = mxMsg.ConnectionId;
         clone.Timestamp = mxMsg.Timestamp;
         clone.MsgDeviceId = mxMsg.MsgDeviceId;

         // Recycling only after PeekObject has finished lets the pooled buffer be reused without
         // affecting the clone.
         PoolableObject<ByteVector>.Recycle(ref bv);

         return clone;
      }

      public override string ToString()
      {
         return GetType().Name;
      }

      public static TransmitableMessage FindByCommand(uint command)
      {
         return TransmitableMessages.FirstOrDefault(tx => tx.MessageAttribute.MessageId == command);
      }

      /// <summary>
      /// Accepts the int produced by DeflateInflateObjectId, so a command id cast to int and back
      /// selects the same registry entry.
      /// </summary>
      public static MxMessage FactoryByObjectId(int objectId)
      {
         return Factory((uint) objectId);
      }

      /// <summary>
      /// Throws for any command id that has no attributed type in the registry, rather than
      /// returning null.
      /// </summary>
      public static MxMessage Factory(uint commandId)
      {
         TransmitableMessage txMsg = FindByCommand(commandId);
         if (txMsg == null)
         {
            throw new DacssException("Unknown commandId={0}", commandId);
         }
         return txMsg.NewMessage();
      }

      /// <summary>
      /// Parses the bytes as a plain MxMessage with command 0, without a registry lookup, so it
      /// works even for unknown command ids.
      /// </summary>
      public static MxMessage FactoryHeaderOnly(ByteVector data)
      {
         if (data == null)
         {
            throw new DacssExceptionNullValue("data");
         }

         MxMessage msg = new MxMessage(0);
         int s = 0;
         try
         {
            msg.ToObject(data, ref s);
         }
         catch (Exception ex)
         {
            SystemLogger.Instance.LogTrace("bv.Cursor={0}, bv.Hex={1}, exception={2}", data.Cursor,
               data.ToHexString(), ex);
            SystemLogger.Instance.LogTrace("MessageFields={0}", msg.DumpFields());
            throw new DacssException(string.Format("MxMessage->FactoryHeaderOnly: Unable to read bv.Cursor={0}, msgException={1}", data.Cursor, ex.Message), ex);
         }
         return msg;
      }

      /// <summary>
      /// Resets the cursor and yields messages back to back; each Factory call leaves data.Cursor
      /// at the end of the message it read, which is where the next one begins.
      /// </summary>
      public static IEnumerable<MxMessage> FactoryCollection(ByteVector data)
      {
         if (data == null)
         {
            throw new DacssExceptionNullValue("data");
         }

         data.Cursor = 0;
         while (data.Cursor < data.Length)
         {
            yield return Factory(data, data.Cursor);
         }
      }

      public static MxMessage Factory(ByteVector data)
      {
         return Factory(data, 0);
      }

      /// <summary>
      /// For a registered response type, the Int16 right after the 12-byte header is treated as a
      /// status: any non-zero value counts as an error. Unregistered ids and non-response types
      /// return false.
      /// </summary>
      public static bool IsErrorResponse(ByteVector bv)
      {
         TransmitableMessage txMsg = FindByCommand(CommandIdOf(bv));
         if (txMsg != null && txMsg.Message is MxResponseMessage)
         {
            return bv.PeekInt16(HeaderSize) != 0;
         }
         return false;
      }

      /// <summary>
      /// Two phases: the command id at startIndex + 4 picks and creates the subtype, then the same
      /// bytes are deserialized into it from startIndex.
      /// </summary>
      private static MxMessage Factory(ByteVector data, int startIndex)
      {
         if (data == null)
         {
            throw new DacssExceptionNullValue("data");
         }
         MxMessage msg;

         try
         {
            data.Cursor = startIndex;
            msg = Factory(data.PeekUInt32(data.Cursor + HeaderCmdOffset));
         }
         catch (Exception)
         {
            // Logs the whole buffer in hex to show which command id failed to resolve, then
            // rethrows the original exception unchanged.
            SystemLogger.Instance.LogError("null mxMsg created commandId: {0}", data.ToHexString());
            throw;
         }
         
         try
         {
            msg.ToObject(data, ref startIndex);
         }
         catch (Exception ex)
         {
            SystemLogger.Instance.LogTrace("bv.Cursor={0}, bv.Hex={1}, exception={2}", data.Cursor, data.ToHexString(),
               ex);
            SystemLogger.Instance.LogTrace("MessageFields={0}", msg.DumpFields());
            throw new DacssException(string.Format("MxMessage->Factory: Unable to read bv.Cursor={0}, msgException={1}",data.Cursor, ex.Message), ex);
         }
         return msg;
      }

      
      /// <summary>
      /// Builds the response that pairs with a command and copies its sequence number so the two
      /// can be matched up.
      /// </summary>
      public static MxResponseMessage FactoryResponseOf(uint commandId, uint sequenceNo)
      {
         MxResponseMessage rxMessage = (MxResponseMessage) Factory(ResponseIdOf(commandId));
         rxMessage.Header.Seq = sequenceNo;
         return rxMessage;
      }

      /// <summary>
      /// Response ids set bit 24 on a command id that fits in 24 bits; for example 0x000123 gives
      /// 0x1000123. Any bit in the top byte throws.
      /// </summary>
      public static uint ResponseIdOf(uint commandId)
      {
         if ((commandId & 0xff000000) != 0)
         {
            throw new DacssException("Command ID is beyond supported ID bounds (0xffffff) {0}", commandId);
         }
         return (commandId & 0xffffff) | 0x1000000;
      }

      /// <summary>
      /// Unlike the LengthOf, CommandIdOf and SequenceNoOf helpers, this checks that at least
      /// HeaderSize bytes are present before reading.
      /// </summary>
      public static MxMessageHeader HeaderOf(ByteVector data)
      {
         if (data == null)
         {
            throw new DacssExceptionNullValue("data");
         }
         DacssExceptionInvalidParameter.ThrowIf(data.Length < HeaderSize, "data", "Data is not an MxMessage.");
         return (MxMessageHeader) data.PeekObject(0, typeof (MxMessageHeader));
      }

      public static uint LengthOf(ByteVector data)
      {
         if (data == null)
         {
            throw new DacssExceptionNullValue("data");
         }
         // Offset 0 matches HeaderLenOffset; the next two helpers use 4 and 8, matching
         // HeaderCmdOffset and HeaderSeqOffset.
         return data.PeekUInt32(0);
      }

      public static uint CommandIdOf(ByteVector data)
      {
         if (data == null)
         {
            throw new DacssExceptionNullValue("data");
         }
         return data.PeekUInt32(4);
      }

      public static uint SequenceNoOf(ByteVector data)
      {
         if (data == null)
         {
            throw new DacssExceptionNullValue("data");
         }
         return data.PeekUInt32(8);
      }

      public virtual void ReadHeader(ByteVector bv, ref int startIndex)
      {
         _header.ToObject(bv, ref startIndex);
      }

      public virtual int WriteHeader(ByteVector bv, int startIndex)
      {
         bv.Cursor = startIndex;
         return _header.ToByteVector(bv);
      }

      public void ToObject(ByteVector bv)
      {
         int s = 0;
         ToObject(bv, ref s);
      }

      /// <summary>
      /// Fills this existing instance from startIndex using its runtime type's layout, then moves
      /// startIndex to the cursor PeekObject leaves behind, which is the end of the message.
      /// </summary>
      public virtual void ToObject(ByteVector bv, ref int startIndex)
      {
         if (bv == null)
         {
            throw new DacssExceptionNullValue("data");
         }
         bv.PeekObject(startIndex, GetType(), this);
         startIndex = bv.Cursor;
      }

      /// <summary>
      /// The returned vector comes from the pool and is not recycled here; returning it to the pool
      /// is left to the caller.
      /// </summary>
      public ByteVector ToByteVector()
      {
         ByteVector bv = PoolableObject<ByteVector>.Factory();
         ToByteVector(bv);
         return bv;
      }

      /// <summary>
      /// Writes the message at the current cursor, then goes back and overwrites the length field
      /// at the message start with the buffer's total length. The returned value is the number of
      /// bytes this message added.
      /// </summary>
      public virtual int ToByteVector(ByteVector bv)
      {
         try
         {
            if (bv == null)
            {
               throw new DacssExceptionNullValue("data");
            }

            int startCursor = bv.Cursor;
            bv.Replace(this);

            if (bv.Length <= 0)
            {
               throw new DacssExceptionInvalidValue("MxMsg", "Can't bv a message type: MxMessage");
            }

            // Computed before the length rewrite, because Replace at startCursor moves the cursor
            // and would otherwise lose the end position.
            int reqLength = bv.Cursor - startCursor;
            bv.Replace((uint) bv.Length, startCursor); // save cursor before calling this
            bv.Cursor = startCursor + reqLength; // restore cursor after calling this
            return reqLength;

         }
         catch (Exception ex)
         {
            string data = DumpFields();
            throw new DacssException(string.Format("MxMessage->ToByteVector: Unable to ser. msgException={0}, reject msgData={1}", ex.Message, data), ex);
         }
      }

      public uint ConnectionId
      {
         get { return _connectionId; }
         set { _connectionId = value; }
      }

      public DateTime Timestamp
      {
         get { return _timestamp; }
         set { _timestamp = value; }
      }

      /// <summary>
      /// Throws when this instance does not derive from T; TryCastTo returns null in the same case.
      /// </summary>
      public T CastTo<T>() where T : MxMessage
      {
         if (!GetType().IsDerivativeOf(typeof(T)))
         {
            throw new DacssExceptionNullValue("{0} is not a derivative of {1}");
         }
         return (T) this;
      }

      public T TryCastTo<T>() where T : MxMessage
      {
         if (!GetType().IsDerivativeOf(typeof(T)))
         {
            return null;
         }
         return (T)this;
      }

      public uint MsgDeviceId
      {
         get { return _msgDeviceId; }
         set { _msgDeviceId = value; }
      }

      /// <summary>
      /// Prefers MsgDeviceId when it is non-zero; otherwise looks up an ImplantId value by name,
      /// and returns 0 if none is found. Convert.ToUInt32 throws OverflowException if that value
      /// exceeds uint.MaxValue.
      /// </summary>
      public uint GetImplantId_TruSenseOnly()
      {
         if (MsgDeviceId != 0)
         {
            return MsgDeviceId;
         }
         var implantId = this.FindValue("ImplantId");
         if (implantId == null)
         {
            return 0;
         }
         return Convert.ToUInt32(implantId);
      }

      /// <summary>
      /// Splits a 64-bit ImplantId into two halves: the high 32 bits are the model and the low 32
      /// bits are the serial. For example, 0x0000000500000007 gives model 5 and serial 7. Returns
      /// false when there is no readable ImplantId property.
      /// </summary>
      public bool GetImplantModelSerial(out uint model, out uint serial)
      {
         model = 0;
         serial = 0;

         //we assume here that the messages with ImplantId are 64-bit 
         PropertyInfo pi = GetType().GetProperty("ImplantId");
         if (pi == null || !pi.CanRead)
         {
            return false;
         }

         if (pi.PropertyType != typeof(ulong))
         {
            throw new DacssExceptionInvalidCondition("Expected ImplantId type ulong");
         }
            
         ulong implantId = Convert.ToUInt64(pi.GetValue(this, null));
         model = (uint)(implantId >> 32);
         serial = (uint)(implantId & 0xffffffff);
         return true;
      }

      public ulong GetImplantId()
      {
         //we assume here that the messages with ImplantId are 64-bit
         PropertyInfo pi = GetType().GetProperty("ImplantId");
         if (pi == null || !pi.CanRead)
         {
            return 0;
         }

         if (pi.PropertyType != typeof(ulong))
         {
            throw new DacssExceptionInvalidCondition("Expected ImplantId type ulong");
         }

         return Convert.ToUInt64(pi.GetValue(this, null));
      }

      /// <summary>
      /// Only command messages have a timeout; all other messages report 0.
      /// </summary>
      public virtual long MillisecondsTimeout()
      {
         if (this is MxCommandMessage)
         {
            return MillisecondsTimeout(GetType());
         }
         return 0;
      }

      /// <summary>
      /// Adds the configured extension (default 5 seconds) to the attribute's SecondsTimeout and
      /// converts to milliseconds; for example, 10 s plus 5 s gives 15000. A command type without
      /// MxMessageDescriptionAttribute throws.
      /// </summary>
      public static long MillisecondsTimeout(Type mxMsgType)
      {
         if (!mxMsgType.IsDerivativeOf(typeof(MxCommandMessage)))
         {
            return 0;
         }
         MxMessageDescriptionAttribute attr = mxMsgType.GetAttribute<MxMessageDescriptionAttribute>();
         DacssExceptionNullValue.ThrowIfNull(attr, "MxMessageDescriptionAttribute");
         if (_timeoutExtensionSeconds == -1)
         {
            _timeoutExtensionSeconds = SettingsUtil.Factory().Get("MxMessage.TimeoutExtensionSeconds", 5);
         }
         return (uint)((attr.SecondsTimeout + _timeoutExtensionSeconds) * 1000);
      }

      public virtual string DumpFields()
      {
         return this.ToStringDisplayFields(ReflectionFormatFieldValueExtended);
      }

      /// <summary>
      /// Formatting callback for DumpFields. A null valType returns the field name, and a null
      /// value throws. An enum formatting type gives "3 Name", or "3 Undefined" when the value is
      /// not defined. An IFormattableObject type on a primitive gives "255 (0xFF) [formatted]". A
      /// format string alone goes to string.Format. Anything else uses the default formatter.
      /// </summary>
      public static string ReflectionFormatFieldValueExtended(FieldInfo field, Type valType, object value)
      {
         if (valType == null)
         {
            return field.Name;
         }

         if (value == null)
         {
            throw new DacssExceptionNullValue("value");
         }

         object[] attrs = field.GetCustomAttributes(typeof (MxMessageValueDisplayFormattingAttribute),false);
         if (attrs.Length > 0)
         {
            MxMessageValueDisplayFormattingAttribute mdf = (MxMessageValueDisplayFormattingAttribute) attrs[0];
            if (mdf.FormattingType != null)
            {
               if (mdf.FormattingType.IsEnum)
               {
                  int enumValueInt = Convert.ToInt32(value);
                  string enumName = Enum.IsDefined(mdf.FormattingType, enumValueInt)
                                       ? Enum.GetName(mdf.FormattingType, enumValueInt)
                                       : "Undefined";
                  return string.Format("{0} {1}", enumValueInt, enumName);
               }

               if ( mdf.FormattingType.IsInterfaceOf(typeof(IFormattableObject)) )
               {
                  IFormattableObject obj = (IFormattableObject) mdf.FormattingType.Create();
                  obj.SetValue(value);
                  string s = obj.ToString(mdf.ValueFormat);
                  if (valType.IsPrimitive)
                  {
                     // results in a consistent display as dec and hex + formatted
                     return string.Format("{0} (0x{0:X}) [{1}]", value, s);
                  }
                  return s;
               }
            }
            else if (!String.IsNullOrWhiteSpace(mdf.ValueFormat))
            {
               return string.Format(mdf.ValueFormat, value);
            }
         }

         // Also used when a formatting attribute has a FormattingType that is neither an enum nor
         // an IFormattableObject.
         return ReflectionUtil.ReflectionFormatFieldValueDefault(field, valType, value);
      }

      //This is a way to search through all messages (used in decoder / encoder) to determine 
      // which messages to try upon reception.
      private static IEnumerable<TransmitableMessage> TransmitableMessages
      {
         get
         {
            // The scan covers assemblies in the executing assembly's directory that match the two
            // name patterns.
            if (_transmitableMessages == null)
            {
               IList<Type> msgTypes = ReflectionUtil.GetAssemblyTypes(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), null,
                  new string[] { @"Framework\.dll", @"EVRALIX\.ZALSAVIO\..*Protocol\.dll" });
               var messageIds = new Dictionary<string, uint>();
               var transmitableMessages = new List<TransmitableMessage>();
               foreach (Type assemblyType in msgTypes)
               {
                  object[] attrs = assemblyType.GetCustomAttributes(typeof(MxMessageDescriptionAttribute), true);
                  if (attrs.Length != 0)
                  {
                     // Only the first MxMessageDescriptionAttribute on a type is used.
                     transmitableMessages.Add(new TransmitableMessage(assemblyType, (MxMessageDescriptionAttribute)attrs[0]));
                  }
                  else if (assemblyType.GetCustomAttributes(typeof(MxMessageIdDescriptionAttribute), true).Length != 0)
                  {
                     string attr = assemblyType.Name;
                     foreach (string name in Enum.GetNames(assemblyType))
                     {
                        // Each enum member's value is read as an int and reinterpreted as a uint
                        // id; Dictionary.Add throws if two enums produce the same "Type.Member"
                        // key.
                        uint msgId = (uint)(int)Enum.Parse(assemblyType, name);
                        messageIds.Add(attr + "." + name, msgId);
                     }
                  }
               }
               // Both statics are assigned only after the whole scan succeeds, so an exception
               // during the scan leaves them unset and the next access scans again.
               _msgIds = messageIds;
               _transmitableMessages = transmitableMessages;
            }
            
            return _transmitableMessages;
         }
      }

      /// <summary>
      /// Returns CloneNew copies rather than the cached entries, so callers never receive the
      /// registry's own objects.
      /// </summary>
      public static List<TransmitableMessage> SelectTransmitableMessages(Predicate<TransmitableMessage> predicate)
      {
         if (predicate == null)
         {
            throw new DacssExceptionNullValue("predicate");
         }
         return TransmitableMessages.Where(tx => predicate(tx)).Select(tx => tx.CloneNew()).ToList();
      }

      /// <summary>
      /// ORs the ids of all the named entries together; for example, names with ids 1 and 4 give 5.
      /// Any unknown name throws instead of being skipped.
      /// </summary>
      public static uint MessageIdByNames(string[] names)
      {
         if (names == null || names.Length == 0)
         {
            throw new DacssExceptionNullValue("names");
         }

         uint result = 0;
         // Reading TransmitableMessages builds the table, and _msgIds with it, on first use.
         IEnumerable<TransmitableMessage> loadedMessages = TransmitableMessages;

         foreach (string name in names)
         {
            if (!_msgIds.ContainsKey(name))
            {
               throw new DacssExceptionInvalidValue(name, "Unsupported message name {0}", name);
            }

            result |= _msgIds[name];
         }

         return result;
      }

      /// <summary>
      /// NotSet always matches. A command whose attribute names a set other than Dacss is checked
      /// by bit test. For a Dacss command, a MessageSet property on the message decides instead,
      /// and the result is true when the message has no such property.
      /// </summary>
      public bool IsMessageSet(MxMessageSets messageSet)
      {
         // device is on an ambiguous set, the command supports all sets or the message is not a command
         if (messageSet == MxMessageSets.NotSet)
         {
            return true;
         }

         MxMessageSets commandSet = FindByCommand(_header.Cmd).MessageAttribute.MessageSet;
         if (commandSet != MxMessageSets.Dacss)
         {
            return ((uint)commandSet).IsSet((uint)messageSet);
         }


         object messageSetObject = this.TryGetPropertyValue("MessageSet");
         if (messageSetObject != null)
         {
            return ((uint) messageSetObject).IsSet((uint) messageSet);
         }

         return true;
      }

      #region ICircDeflateInflate Members
      /// <summary>
      /// Exposes the header command id as the Circ object id; FactoryByObjectId turns that id back
      /// into a message.
      /// </summary>
      public int DeflateInflateObjectId { get { return (int)_header.Cmd; } }

      /// <summary>
      /// Reads the fields in the same order Deflate writes them: connection, timestamp, device id,
      /// then the serialized message bytes.
      /// </summary>
      public void Inflate(EVRALIX.Common.Circ.ICircReader reader)
      {
         ConnectionId = reader.ReadUInt32();
         Timestamp = reader.ReadDateTime();
         MsgDeviceId = reader.ReadUInt32();
         var byteVector = ByteVector.Factory(reader.ReadBytes());
         int cursor = 0;
         ToObject(byteVector, ref cursor);
         PoolableObject<ByteVector>.Recycle(ref byteVector);        
      }

      /// <summary>
      /// The three metadata values are written ahead of the serialized body, and Inflate must read
      /// them back in this same order.
      /// </summary>
      public void Deflate(EVRALIX.Common.Circ.ICircWriter writer)
      {
         writer.Write(ConnectionId);
         writer.Write(Timestamp);
         writer.Write(MsgDeviceId);
         var byteVector = PoolableObject<ByteVector>.Factory();
         ToByteVector(byteVector);
         // Only Length bytes are written, because the pooled buffer may be larger than the
         // message.
         writer.Write(byteVector.Buffer, byteVector.Length, 0u);
         PoolableObject<ByteVector>.Recycle(ref byteVector);
      }
      #endregion
   }
}
