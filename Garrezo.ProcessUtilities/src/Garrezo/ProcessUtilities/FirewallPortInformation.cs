/*
 * Describes a firewall port (name, protocol, number) that can be saved to and loaded from XML with
 * DataContractSerializer. Its Enabled and Status values are not stored but read live from the
 * Windows firewall through GarrezoFirewall on every get. RefreshStatus raises PropertyChanged for
 * Status so bound views query the firewall again after a port has been opened.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Garrezo.ProcessUtilities
{
	/// <summary>
	/// Used for keeping track of the firewall ports to enable. 
	/// </summary>
	[DataContract]
	public class FirewallPortInformation : INotifyPropertyChanged
	{
		[DataMember]
		public string Description { get; set; }

		[DataMember]
		public IpProtocolTypeEnum IpProtocolType { get; set; }

		[DataMember]
		public int Port { get; set; }

		/// <summary>
		/// Not a DataMember, so it is never serialized. Each read creates a new firewall manager
		/// and queries it, and a failed query reads as false.
		/// </summary>
		public bool Enabled { get { return GarrezoFirewall.IsPortEnabled( Port, IpProtocolType ); } }

		public string Status
		{
			get
			{
				if( !Enabled )
					return "Disabled";
				return "Enabled";
			}
		}

		public string ProtocolTypeText
		{
			get
			{
				switch( IpProtocolType )
				{
					case IpProtocolTypeEnum.IpProtocolTypeUdp: return "UDP";
					case IpProtocolTypeEnum.IpProtocolTypeTcp: return "TCP";
				}
				return "<unknown>";
			}
		}

		public void RefreshStatus()
		{
			OnPropertyChanged( "Status" );
		}

		public event PropertyChangedEventHandler PropertyChanged;

		//https://msdn.microsoft.com/en-us/library/system.componentmodel.inotifypropertychanged(v=vs.110).aspx
		protected virtual void OnPropertyChanged( string propertyName = null )
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if( handler != null )
				handler( this, new PropertyChangedEventArgs( propertyName ) );
		}
	}

	public static class FirewallPortInformationSerializer
	{
		public static string SaveFirewallList( System.Collections.Generic.List<FirewallPortInformation> firewallPortList )
		{
			using( StringWriter tw = new StringWriter() )
			using( XmlTextWriter writer = new XmlTextWriter( tw ) )
			{
				// The serializer is built for the List type itself, so the XML root is the list
				// and LoadFirewallList must use the same type to read it back.
				DataContractSerializer serializer = new DataContractSerializer( typeof( System.Collections.Generic.List<FirewallPortInformation> ) );
				serializer.WriteObject( writer, firewallPortList );
				return tw.ToString();
			}
		}

		public static System.Collections.Generic.List<FirewallPortInformation> LoadFirewallList( string payload )
		{
			using( StringReader tr = new StringReader( payload ) )
			using( XmlTextReader reader = new XmlTextReader( tr ) )
			{
				// With Prohibit, a payload containing a DTD makes reading throw an XmlException
				// instead of processing it. The null resolver stops any external resource from
				// being fetched.
				reader.DtdProcessing = DtdProcessing.Prohibit;
				reader.XmlResolver = null;
				DataContractSerializer serializer = new DataContractSerializer( typeof( System.Collections.Generic.List<FirewallPortInformation> ) );
				return ( System.Collections.Generic.List<FirewallPortInformation> )serializer.ReadObject( reader );
			}
		}
	}
}
