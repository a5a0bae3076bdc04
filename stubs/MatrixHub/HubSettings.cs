// Stand-in for the receiver hub ("Matrix"): its settings. Every address is this machine's loopback.
using System;
using System.Configuration;
using System.Globalization;

namespace MatrixHub
{
    public class HubSettings
    {
        public string Address = "127.0.0.1";
        /// <summary>MxMessage TCP port: the one port the client code passes (45000).</summary>
        public int Port = 45000;
        /// <summary>UDP port the SSDP search is answered on (SimpleSsdp's SsdpSearchPort).</summary>
        public int SsdpPort = 1900;
        /// <summary>HTTP port of the UPnP description and control.</summary>
        public int HttpPort = 45080;
        public string Name = "MatrixHub";
        public string Manufacturer = "eClinical Solutions";
        public uint Serial = 4711;
        public uint Model = 1;
        public string Frequency = "01";
        /// <summary>DACSS protocol version: 0.1.0, the one the eDEM and TruSense transformers speak.</summary>
        public ushort MajorVersion = 0;
        public ushort MinorVersion = 1;
        public ushort BuildVersion = 0;

        /// <summary>
        /// The defaults overridden by app settings "Hub.Port", "Hub.Serial", ... and then by
        /// command-line arguments "Port=45000", "Serial=4711", ...
        /// </summary>
        public static HubSettings Load(string[] args)
        {
            HubSettings settings = new HubSettings();
            foreach (var field in typeof(HubSettings).GetFields())
            {
                string value = ConfigurationManager.AppSettings["Hub." + field.Name];
                foreach (string arg in args)
                {
                    if (arg.StartsWith(field.Name + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        value = arg.Substring(field.Name.Length + 1);
                    }
                }
                if (value != null)
                {
                    field.SetValue(settings, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
                }
            }
            return settings;
        }
    }
}
