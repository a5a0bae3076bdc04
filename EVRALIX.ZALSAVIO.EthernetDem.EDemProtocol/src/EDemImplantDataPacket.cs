/*
 * Holds one implant data packet: an id, a timestamp with subseconds, receiver fields, an activity
 * value and a block of 16-bit samples. A packet is built either by the constructor, which copies
 * the sample array, or by ToObject. ToObject reads the fields from a ByteVector in declaration
 * order and hands the end position back through startIndex, so consecutive packets can be parsed
 * from one buffer. Because this is a struct with an array field, a copied packet shares its sample
 * array with the original.
 */
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{
#region Class IMPLANT_DATAPACKET

	// IMPLANT_DATAPACKET
	public partial struct EDemImplantDataPacket 
	{

		// data members

		// 64 bits Implant Unique ID
		private ulong ulImplantId;
		[MxMessageValueDisplayFormattingAttribute(typeof(EVRALIX.Common.TimeT))]
		// 32 bit Timestamp
		private uint ulTime;
		// timestamp subseconds
		private byte ucTimeSubSec;
		// Rx Count
		private byte ucRxCount;
		// Rx Index
		private uint ulRxIdx;
		// Activity
		private uint ulActivity;
		// Data Count [in shorts]
		private uint ulDataCount;
		// 16 bit implant data
		[MxMessageValueDisplayFormattingAttribute(typeof(UInt16ArrayFormmatter))]
		private ushort[] usImplantData;

		// constructor
		public EDemImplantDataPacket(ulong implantId, uint time, byte timeSubSec, byte rxCount, uint rxIdx, uint activity, uint dataCount, ushort[] implantData)
		{
			ulImplantId = implantId;
			ulTime = time;
			ucTimeSubSec = timeSubSec;
			ucRxCount = rxCount;
			ulRxIdx = rxIdx;
			ulActivity = activity;
			ulDataCount = dataCount;
			// Cloning gives the packet its own array, so later changes to the caller's array do
			// not reach it. A null implantData throws here.
			usImplantData = (ushort[]) implantData.Clone();

		}

		// read from byte vector
		public void ToObject(ByteVector bv, ref  int startIndex)
		{
			// The cursor starts at the caller's index, and the order of the Read calls below is
			// the packet's layout in the buffer.
			bv.Cursor = startIndex;

			bv.Read(ref ulImplantId);		
			bv.Read(ref ulTime);
			bv.Read(ref ucTimeSubSec);
			bv.Read(ref ucRxCount);
			bv.Read(ref ulRxIdx);
			bv.Read(ref ulActivity);
			bv.Read(ref ulDataCount);
			// The array is sized from the count just read, which is in shorts. DataCount 3 gives a
			// three-element array for the next Read, and 0 gives an empty one.
			usImplantData = new ushort[ulDataCount];
			bv.Read(ref usImplantData);
			
 			// Handing the cursor back lets the caller pass startIndex straight into the next
 			// ToObject call.
 			startIndex = bv.Cursor;
		}

		public ulong ImplantId
		{
			get { return ulImplantId; }
			set { ulImplantId = value; }
		}

		[MxMessageValueDisplayFormattingAttribute(typeof (EVRALIX.Common.TimeT))]
		public uint Time
		{
			get { return ulTime; }
			set { ulTime = value; }
		}

		public byte TimeSubSec
		{
			get { return ucTimeSubSec; }
			set { ucTimeSubSec = value; }
		}

		public byte RxCount
		{
			get { return ucRxCount; }
			set { ucRxCount = value; }
		}

		public uint RxIdx
		{
			get { return ulRxIdx; }
			set { ulRxIdx = value; }
		}

		public uint Activity
		{
			get { return ulActivity; }
			set { ulActivity = value; }
		}

		public uint DataCount
		{
			get { return ulDataCount; }
			set { ulDataCount = value; }
		}

		[MxMessageValueDisplayFormattingAttribute(typeof (EVRALIX.Common.UInt16ArrayFormmatter))]
		public ushort[] ImplantData
		{
			// Unlike the constructor, the getter and setter pass the array reference through
			// without copying it.
			get { return usImplantData; }
			set { usImplantData = value; }
		}

	}   // end of class EDemImplantDataPacket (IMPLANT_DATAPACKET)

	#endregion   // end of Class IMPLANT_DATAPACKET

}   // end of Namespace EDemProtocol
