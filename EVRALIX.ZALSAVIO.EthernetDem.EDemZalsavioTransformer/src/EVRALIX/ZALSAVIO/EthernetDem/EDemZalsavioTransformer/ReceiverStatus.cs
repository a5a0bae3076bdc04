/*
 * Holds one receiver reported in a matrix dynamic status: the model, serial and manufacturing date
 * copied from an EDemRxInformation entry, plus the jack number it was found at. All setters are
 * private, so the values are fixed at construction.
 */
using System.Net.Sockets;
using System.Drawing.Printing;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;

using EVRALIX.Common.Logging;
using EVRALIX.Common;
using EVRALIX.Common.Security;

using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
    public class ReceiverStatus
    {
        private uint model;
        private uint serial;
        private uint mfgDate;
        private uint jackNumber;

        /// <summary>
        /// The jack number does not come from rxInformation; the caller supplies it. EdemStatus
        /// passes the entry's 1-based position in the RxInformation array.
        /// </summary>
        public ReceiverStatus(EDemRxInformation rxInformation, uint jackNumber)
        {
            Model = rxInformation.Model;
            Serial = rxInformation.Serial;
            MfgDate = rxInformation.MfgDate;
            JackNumber = jackNumber;
        }

        /// <summary>
        /// Model and Serial together are the pair EdemStatus matches against configured receivers
        /// to set their Connected flag.
        /// </summary>
        public uint Model
        {
            get { return model; }
            private set { model = value; }
        }

        public uint Serial
        {
            get { return serial; }
            private set { serial = value; }
        }

        public uint MfgDate
        {
            get { return mfgDate; }
            private set { mfgDate = value; }
        }

        public uint JackNumber
        {
            get { return jackNumber; }
            private set { jackNumber = value; }
        }
    }
}
