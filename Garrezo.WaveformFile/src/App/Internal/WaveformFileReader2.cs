/*
 * Parses a tagged binary waveform file in which every record is a 16-bit tag, a 32-bit length and
 * a payload. ReadRecordTree reads one block header whose 8-byte payload is an absolute end offset.
 * It copies the bytes up to that offset into memory and walks them as a flat run of child records,
 * keeping only those that IsValidRecord accepts for their tag and declared length. ReadRecord
 * reads a single begin record and turns any other tag, or any read failure, into an empty record
 * placed at the end of the stream. WaveformRecord carries the tag, declared length, payload and
 * the payload's absolute stream offset, and converts the payload to numbers, times or text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garrezo;
using Garrezo.Logger;

namespace App.Internal {     class WaveformFileReader2
      {         public WaveformFileReader2()         {         }         private static Garrezo.WaveformFile.WaveformFileTag ToTag(int tagNumber)
         //Associate tag with tag number
         {
             //test if number is part of tag in enum list
             if (!Enum.IsDefined(typeof(Garrezo.WaveformFile.WaveformFileTag), tagNumber))
             {
                 //tag does not exist
                 return Garrezo.WaveformFile.WaveformFileTag.Unknown;
             }
             // Reached only for numbers the enum declares, so this cast never yields an undeclared
             // tag value.
             return ((Garrezo.WaveformFile.WaveformFileTag)tagNumber);
         }         private static bool IsValidRecord(WaveformRecord record)
         //Filters out unnecessary tags
         {
             // Accepts a record only when its declared Length matches the fixed size for its tag:
             // 8 for begin markers, ids, pointers and times, 0 for end markers, 4 for 32-bit
             // fields and 2 for AdLow and AdHigh. For example, a ChannelBegin with Length 6 is
             // logged at debug level and dropped. The Unused tags are dropped without logging, and
             // any tag not listed is logged as unknown and dropped.
             switch (record.Tag)

             {
                 //tags with a begin tag that are eight bytes long
                 case Garrezo.WaveformFile.WaveformFileTag.HeaderBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.ChanListBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.ChannelBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.DataBlockBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.BlockListBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.BlockEntryBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.StorageInfoBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.SuperIndexBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.SuperSegmentBegin:
                 case Garrezo.WaveformFile.WaveformFileTag.SuperEntryBegin:
                     if (record.Length == 8)
                     {

                         return true;
                     }
                     else
                     {
                         GarrezoLogger.DebugFormat("Uneccessary tag: {0} , {1}", record.Tag, record.Length);
                         return false;
                     }
                //tags with an end tag that are 0 bytes long
                case Garrezo.WaveformFile.WaveformFileTag.HeaderEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.ChanListEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.ChannelEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.DataBlockEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.BlockListEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.BlockEntryEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.StorageInfoEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.SuperSegmentEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.SuperEntryEnd:
                 case Garrezo.WaveformFile.WaveformFileTag.SuperIndexEnd:
                     if (record.Length == 0)
                     {

                         return true;
                     }
                     else
                     {
                         GarrezoLogger.DebugFormat("Uneccessary tag: {0} , {1}", record.Tag, record.Length);
                         return false;
                     }
                //subject id and channel id
                case Garrezo.WaveformFile.WaveformFileTag.SubjectId:
                 case Garrezo.WaveformFile.WaveformFileTag.ChannelId:
                     if (record.Length == 8)
                     {

                         return true;
                     }
                     else
                     {
                         GarrezoLogger.DebugFormat("Uneccessary tag: {0} , {1}", record.Tag, record.Length);
                         return false;
                     }
                //four bytes
                case Garrezo.WaveformFile.WaveformFileTag.FileVersion:
                 case Garrezo.WaveformFile.WaveformFileTag.ChannelIdInt:
                 case Garrezo.WaveformFile.WaveformFileTag.StorageInfoType:
                 case Garrezo.WaveformFile.WaveformFileTag.LowScale:
                 case Garrezo.WaveformFile.WaveformFileTag.HighScale:
                 case Garrezo.WaveformFile.WaveformFileTag.SubjectIdInt:
                 case Garrezo.WaveformFile.WaveformFileTag.AcqSuccessfullyCompleted:
                     if (record.Length == 4)
                     {

                         return true;
                     }
                     else
                     {
                         GarrezoLogger.DebugFormat("Uneccessary tag: {0} , {1}", record.Tag, record.Length);
                         return false;
                     }
                //two bytes
                case Garrezo.WaveformFile.WaveformFileTag.AdLow:
                 case Garrezo.WaveformFile.WaveformFileTag.AdHigh:
                     if (record.Length == 2)
                     {

                         return true;
                     }
                     else
                     {
                         GarrezoLogger.DebugFormat("Uneccessary tag: {0} , {1}", record.Tag, record.Length);
                         return false;
                     }
                //eight bytes
                case Garrezo.WaveformFile.WaveformFileTag.ChannelListPtr:
                 case Garrezo.WaveformFile.WaveformFileTag.BlockListPtr:
                 case Garrezo.WaveformFile.WaveformFileTag.TicksPerSample:
                 case Garrezo.WaveformFile.WaveformFileTag.StartTime:
                 case Garrezo.WaveformFile.WaveformFileTag.EndTime:
                 case Garrezo.WaveformFile.WaveformFileTag.BlockPtr:
                 case Garrezo.WaveformFile.WaveformFileTag.SuperIndexPtr:
                 case Garrezo.WaveformFile.WaveformFileTag.EarliestFileTime:
                 case Garrezo.WaveformFile.WaveformFileTag.LatestFileTime:
                     if (record.Length == 8)
                     {

                         return true;
                     }
                     else
                     {
                         GarrezoLogger.DebugFormat("Uneccessary tag: {0} , {1}", record.Tag, record.Length);
                         return false;
                     }
                // These variable-length tags are accepted with any Length, including zero or
                // negative, so their Payload may be null, or shorter than Length when the block
                // was truncated.
                case Garrezo.WaveformFile.WaveformFileTag.DataChunk:
                 case Garrezo.WaveformFile.WaveformFileTag.SubjectName:
                 case Garrezo.WaveformFile.WaveformFileTag.LocalTimeZoneID:
                     return true;

                //unused tags
                case Garrezo.WaveformFile.WaveformFileTag.Unused3:
                 case Garrezo.WaveformFile.WaveformFileTag.Unused1:
                 case Garrezo.WaveformFile.WaveformFileTag.Unused2:
                     return false;

                default:

                     GarrezoLogger.DebugFormat("Unknown tag: {0} , {1}", record.Tag, record.Length);
                     return false;
             }
         }         public static WaveformRecord ReadRecord(System.IO.Stream stream)
         {
             // Reads from the stream's current position. The reader is not disposed, so the stream
             // stays open and is left just past whatever was consumed.
             System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);             try

             {
                 // Only the tag is consumed before the switch, so for any non-begin tag the stream
                 // ends up two bytes further on, and the returned record does not describe those
                 // bytes.
                 short tagValue = reader.ReadInt16();
                 Garrezo.WaveformFile.WaveformFileTag tag = ((Garrezo.WaveformFile.WaveformFileTag)tagValue);                 switch (tag)
                 {                     //if tag is one of these then read in length and payload data that is 8 bytes wide
                     // Length is read but not checked, and 8 payload bytes are taken whatever it
                     // says. Object initializers run in written order, so DataLocation is captured
                     // after the tag and length: 6 for a record starting at offset 0. ReadBytes
                     // returns fewer than 8 bytes if the stream ends early.
                     case Garrezo.WaveformFile.WaveformFileTag.HeaderBegin: case Garrezo.WaveformFile.WaveformFileTag.ChanListBegin: case Garrezo.WaveformFile.WaveformFileTag.ChannelBegin:
                     case Garrezo.WaveformFile.WaveformFileTag.DataBlockBegin: case Garrezo.WaveformFile.WaveformFileTag.BlockListBegin: case Garrezo.WaveformFile.WaveformFileTag.BlockEntryBegin:
                     case Garrezo.WaveformFile.WaveformFileTag.StorageInfoBegin: case Garrezo.WaveformFile.WaveformFileTag.SuperIndexBegin: case Garrezo.WaveformFile.WaveformFileTag.SuperSegmentBegin:
                     case Garrezo.WaveformFile.WaveformFileTag.SuperEntryBegin:                         return new WaveformRecord()
                         {
                             Tag = ToTag(tagValue),
                             Length = reader.ReadInt32(),
                             DataLocation = reader.BaseStream.Position,
                             Payload = reader.ReadBytes(8)
                         };
                     //otherwise return an empty record for tag 0 located at the end of the stream
                     default:                         return new WaveformRecord()
                         {
                             Tag = ToTag(0),
                             Length = 0,
                             DataLocation = reader.BaseStream.Length
                         };
                 }
             }             catch (Exception)
             {
                 // Any exception from the reads, including EndOfStreamException when the stream
                 // ends inside the tag or length, gives the same end-of-stream record as an
                 // unrecognised tag, so callers cannot tell the two cases apart.
                 return new WaveformRecord()
                 {
                     Tag = ToTag(0),
                     Length = 0,
                     DataLocation = reader.BaseStream.Length
                 };
             }
         }         public static IEnumerable<WaveformRecord> ReadRecordTree(System.IO.Stream stream, Garrezo.WaveformFile.WaveformFileTag? expectedTag = null)
         {
             // Expects the stream positioned on a block's begin record, and needs a stream that
             // supports Position and Length. Returns that header followed by the accepted records
             // inside the block, in file order. Nested begin and end markers appear in the same
             // flat list, not as children.
             System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
             List<WaveformRecord> records = new List<WaveformRecord>();
             var header = new WaveformRecord();
             header.Tag = ToTag(reader.ReadInt16());
             header.Length = reader.ReadInt32();
             // This is the offset just after the six-byte tag and length, where the header's
             // 8-byte payload starts.
             header.DataLocation = reader.BaseStream.Position;

             if (expectedTag.HasValue)
             {
                 if (expectedTag.Value != header.Tag)
                 {
                     throw new Exception("File contains block tag of unexpected type");
                 }
             }

             // The header must carry exactly 8 payload bytes, because they are read below as the
             // Int64 end offset.
             if (header.Length != 8)
             {
                 throw new Exception("Chunk length in block tags expected to be 8 bytes");
             }

             header.Payload = reader.ReadBytes(8);

             // The payload is the absolute offset of the block's end, so subtracting the current
             // position gives the number of child bytes. For example, a header at offset 0 leaves
             // the position at 14, and an end offset of 100 gives 86 bytes.
             var blockLength = header.PayloadToInt64() - reader.BaseStream.Position;

             if (blockLength < 0)
             {
                 throw new Exception("Block end pointer precedes block data");
             }

             // Clamps to the bytes left, so a truncated file yields a shorter block instead of a
             // short read. With only 50 bytes in the stream, the 86 above becomes 36.
             blockLength = Math.Min(blockLength, reader.BaseStream.Length - reader.BaseStream.Position);

             records.Add(header);

             // Copying the block into memory lets the loop stop at the block end by buffer length.
             // It also leaves the caller's stream positioned right after the block, ready for the
             // next sibling.
             using (MemoryStream buffer = new MemoryStream(reader.ReadBytes((int)blockLength)))
             {
                 using (BinaryReader blockReader = new BinaryReader(buffer))
                 {
                     // A leftover fragment of fewer than six bytes makes ReadInt16 or ReadInt32
                     // throw EndOfStreamException, which is not caught here.
                     while (blockReader.BaseStream.Position < blockReader.BaseStream.Length)
                     {
                         var record = new WaveformRecord();
                         record.Tag = ToTag(blockReader.ReadInt16());
                         record.Length = blockReader.ReadInt32();
                         // The buffer starts 8 bytes after header.DataLocation, so adding the
                         // buffer position gives the absolute offset of this child's payload. With
                         // header.DataLocation 6, the first child's payload is at 6 + 8 + 6 = 20.
                         record.DataLocation = header.DataLocation
                             + 8 //begin tag length 
                             + blockReader.BaseStream.Position;
                         // Records with zero or negative Length get a null Payload and consume no
                         // bytes. A Length that runs past the buffer end is clamped, so the loop
                         // still terminates.
                         if (record.Length > 0) record.Payload = blockReader.ReadBytes((int)Math.Min(record.Length, blockReader.BaseStream.Length - blockReader.BaseStream.Position));

                         // Rejected records have already been consumed, so filtering does not
                         // disturb the walk through the buffer.
                         if (IsValidRecord(record)) records.Add(record);
                     }
                 }
             }

             return records;
         }     }     class WaveformRecord
     {         private Garrezo.WaveformFile.WaveformFileTag tag;
         /// <summary>
         /// Length as declared in the file, which can differ from Payload.Length when the data was
         /// clamped.
         /// </summary>
         private int length;
         private byte[] payload;
         /// <summary>
         /// Absolute stream offset where the payload starts, set by the readers once the tag and
         /// length have been read.
         /// </summary>
         private long dataLocation;
         /// <summary>
         /// Tag is Unknown when the file held a number the enum does not declare.
         /// </summary>
         public WaveformRecord()         {         }         public Garrezo.WaveformFile.WaveformFileTag Tag
             {
                 get { return tag; }
                 set { tag = value; }
             }
         public int Length
             {
                 get { return length; }
                 set { length = value; }
             }
         public byte[] Payload
             {
                 get { return payload; }
                 set { payload = value; }
             }
         public long DataLocation
             {
                 get { return dataLocation; }
                 set { dataLocation = value; }
             }
         /// <summary>
         /// The PayloadTo converters read from the start of Payload with BitConverter, so they use
         /// the platform's byte order. They throw ArgumentNullException when Payload is null, and
         /// ArgumentException when it is too short for the value, such as fewer than 8 bytes for
         /// PayloadToInt64.
         /// </summary>
         public short PayloadToInt16()         {
             return BitConverter.ToInt16(Payload, 0);
         }         public int PayloadToInt32()         {
             return BitConverter.ToInt32(Payload, 0);
         }         public long PayloadToInt64()         {
             return BitConverter.ToInt64(Payload, 0);
         }         public float PayloadToSingle()         {
             return BitConverter.ToSingle(Payload, 0);
         }         public DateTime PayloadToDateTime()         {
             // Treats the Int64 as DateTime ticks in UTC. A value outside the DateTime tick range
             // throws ArgumentOutOfRangeException.
             return new DateTime(PayloadToInt64(), DateTimeKind.Utc);
         }         public TimeSpan PayloadToTimeSpan()         {
             // The same 8 bytes, read as TimeSpan ticks of 100 nanoseconds each.
             return new TimeSpan(PayloadToInt64());
         }         public string PayloadToString()         {
             if (Payload == null) return null;
             // The writer stores text as UTF-8.
             return Encoding.UTF8.GetString(Payload);
         }         public byte[] GetPayloadBytes()         {
             // Returns the stored array itself, so changes made through it alter this record's
             // Payload.
             return Payload;
         }     }     class RecordLocation
     {         private Garrezo.WaveformFile.WaveformFileTag tag;
         /// <summary>
         /// Position and Length are 64-bit, unlike WaveformRecord.Length, so they can describe
         /// spans beyond the int range.
         /// </summary>
         private long position;
         private long length;
         public RecordLocation()         {         }         public Garrezo.WaveformFile.WaveformFileTag Tag
             {
                 get { return tag; }
                 set { tag = value; }
             }
         public long Position
             {
                 get { return position; }
                 set { position = value; }
             }
         public long Length
             {
                 get { return length; }
                 set { length = value; }
             }
     } }
