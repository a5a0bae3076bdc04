/*
 * Describes the event response a matrix sends as a general message, made of an event time, a
 * message code, a device id and a text. The descriptor attribute and the parameterless constructor
 * both build the same type id, 0x03000000 | 0x0E20 = 0x03000E20. The four-argument constructor
 * chains to the parameterless one to set that id and then fills the fields, which the properties
 * read and write directly.
 */
using System;
using EVRALIX.Common;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using System.Runtime.InteropServices;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol
{

#region Class EDemEvtMatrixGeneralMessage
    // EDEM_EVT_GEN_MSG
    [MxMessageDescriptionAttribute(MxMessageTypes.Response,MxMessageSets.EDem,
         (uint) Edemmsg.MsgtypeMatrix2Dacss | (uint) Edemmsg.GeneralMessageEvt, "General message - event", 0)]
	public class EDemEvtMatrixGeneralMessage : MxResponseMessage
	{
        // event_time is the timestamp when the event occurred.
		[MxMessageValueDisplayFormattingAttribute(typeof (EVRALIX.Common.TimeT))]
	    private uint ulTime = 0;

        // Payload
		[MxMessageValueDisplayFormattingAttribute(typeof(EdemEvtMxGenMsgCodes))]
		private UInt16 usMessageCode = 0;
        private UInt64 ulDeviceId = 0;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        private string sMessage = string.Empty;


		/// <summary>
		/// Passes the event type id to the base message. This form leaves the time, code and device
		/// id at zero and the text empty.
		/// </summary>
		public EDemEvtMatrixGeneralMessage():base( (uint) Edemmsg.MsgtypeMatrix2Dacss | (uint) Edemmsg.GeneralMessageEvt  )
		{
		}        

        // constructor
        public EDemEvtMatrixGeneralMessage(uint time, UInt16 messageCode, ulong deviceId, string message)
            : this()
        {
            // These assignments run after the chained constructor, so they replace the defaults. A
            // null message is stored as given.
            ulTime = time;
            usMessageCode = messageCode;
            ulDeviceId = deviceId;
            sMessage = message;
        }	

		/****************************************************/
		/*Data members access methods                       */
		/****************************************************/

		[MxMessageValueDisplayFormattingAttribute(typeof (EVRALIX.Common.TimeT))]
		public uint Time
		{
			get { return ulTime; }
			set { ulTime = value; }
		}

		/// <summary>
		/// Codes are values of EdemEvtMxGenMsgCodes, whose top hex digit names the device class.
		/// For example, 0x2E03 &amp; 0xF000 (DeviceCodeMask) gives 0x2000, which is DeviceCodeRx.
		/// </summary>
		[MxMessageValueDisplayFormattingAttribute(typeof(EdemEvtMxGenMsgCodes))]
		public UInt16 MessageCode
		{
			get { return usMessageCode; }
			set { usMessageCode = value; }
		}

		public UInt64 DeviceId
		{
			get { return ulDeviceId; }
			set { ulDeviceId = value; }
		}

		public string Message
		{
			get { return sMessage; }
			set { sMessage = value; }
		}


         
	}   // end of Class EDemEvtMatrixGeneralMessage
#endregion

}   // end of Namespace EDemProtocol
