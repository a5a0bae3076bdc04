/*
 * Decodes an eDEM implant-datasets data packet from a ByteVector. ToObject reads the header, then
 * a count, then that many EDemImplantDataPacket records, keeping bv.Cursor and startIndex in step
 * so the caller can read the next object. The second constructor builds the message from a
 * caller's packets instead.
 */
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{
	#region Class EDemDtaImplantDatasets

	[MxMessageDescription(MxMessageTypes.Response,MxMessageSets.EDem,
		(uint) Edemmsg.MsgtypeDataPacket | (uint) Edemmsg.ImplantDatasets, 
		"IMPLANT_DATASETS - This packet is used for delivering processed sensor data originating from " +
		" one or more transmiters to the DACSS.  " +
		" If there is any data missing from an implant the eDEM will fill in missing data " +
		"with NaN (not-a-number) values.", 0 )] 
	public class EDemDtaImplantDatasets : MxResponseMessage
	{
		// data members
		private uint count;
		/// <summary>
		/// Starts as an empty array so DataPackets is never null before decoding.
		/// </summary>
		private EDemImplantDataPacket[] dataPackets = new EDemImplantDataPacket[0];

		public EDemDtaImplantDatasets():base((uint)Edemmsg.MsgtypeDataPacket|(uint) Edemmsg.ImplantDatasets )
		{		
		}

		// constructor
		public EDemDtaImplantDatasets(uint count, EDemImplantDataPacket[] dataPackets ):this()
		{
			this.count = count;
			// Array.Clone makes a shallow copy, so later changes to the caller's array do not
			// alter this message.
			this.dataPackets = (EDemImplantDataPacket[]) dataPackets.Clone();										
		}

		//read structure from byte vector
		public override void ToObject(ByteVector bv, ref int startIndex)
		{
			// Reading starts at the caller's offset.
			bv.Cursor = startIndex;
			// read the header part
			ReadHeader( bv, ref startIndex);        
			bv.Read(ref count);  

			// The count read from the stream sizes the array; a count of zero leaves it empty and
			// skips the loop.
			dataPackets = new EDemImplantDataPacket[count];
			
			// Syncs startIndex past the header and count so the first packet starts there.
			startIndex = bv.Cursor;
			// read every data packet
			for( int i = 0 ; i < count ; i++)
			{
				dataPackets[i].ToObject( bv , ref startIndex);                     
			}              
			// prepare reading the next object from here no matter rounded bytes are included or not
			startIndex = bv.Cursor;
		}
		
		public uint Count
		{
			get { return count; }
			set { count = value; }
		}

		public EDemImplantDataPacket[] DataPackets
		{
			get { return dataPackets; }
			set { dataPackets = value; }
		}

	}   // end of Class EDemDtaImplantDatasets
	#endregion
}
