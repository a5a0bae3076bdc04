/*
 * Queries and changes the Windows firewall through the HNetCfg.FwMgr COM manager: whether the
 * firewall is on, whether a port is allowed, opening a port, authorizing an application and naming
 * the current profile. Each public method gets a new manager from GetFirewallManager and works on
 * the current profile of its local policy; no COM object is kept between calls. Most failures are
 * shown in a MessageBox and turned into a default result such as false or nothing added.
 * CurrentProfileType instead returns the exception message as its text.
 */
using System;
using NetFwTypeLib;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace Garrezo.ProcessUtilities
{
	public class GarrezoFirewall
	{
		#region COM objects for firewall manipulation

		/// <summary>
		/// If the ProgID is unknown, GetTypeFromProgID yields null and CreateInstance throws; the
		/// message is shown and null is returned. The `as` cast also gives null if the object lacks
		/// INetFwMgr, and every caller checks for null.
		/// </summary>
		internal static NetFwTypeLib.INetFwMgr GetFirewallManager()
		{
			NetFwTypeLib.INetFwMgr mgr = null;
			try
			{
				mgr = Activator.CreateInstance( System.Type.GetTypeFromProgID( "HNetCfg.FwMgr" ) ) as NetFwTypeLib.INetFwMgr;
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
			return mgr;
		}
		#endregion // COM objects for firewall manipulation


		#region Firewall Port Management

		public static bool IsFirewallEnabled()
		{
			bool isEnabled = false;
			try
			{
				INetFwMgr mgr = GetFirewallManager();
				if( mgr != null )
				{
					isEnabled = mgr.LocalPolicy.CurrentProfile.FirewallEnabled;
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
			return isEnabled;
		}

		public static bool IsPortEnabled( FirewallPortInformation portInfo )
		{
			return IsPortEnabled( portInfo.Port, portInfo.IpProtocolType );
		}

		public static bool IsPortEnabled( int port, IpProtocolTypeEnum protocol = IpProtocolTypeEnum.IpProtocolTypeUdp )
		{
			bool isEnabled = false;
			try
			{
				INetFwMgr mgr = GetFirewallManager();
				if( mgr != null )
				{
					object allowed;
					object restricted;
					// Starts as ANY, so a protocol value other than UDP or TCP asks about the port
					// for any protocol.
					NET_FW_IP_PROTOCOL_ ipProtocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY;
					switch( protocol )
					{
						case IpProtocolTypeEnum.IpProtocolTypeUdp: ipProtocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP; break;
						case IpProtocolTypeEnum.IpProtocolTypeTcp: ipProtocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP; break;
					}

					// A null image name and local address ask about the port alone, over any IP
					// version. The answers come back as VARIANTs in the two out objects.
					mgr.IsPortAllowed( null, // imageFileName
						NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY, // IpVersion
						port, // portNumber
						null, // localAddress
						ipProtocol, // ipProtocol
						out allowed, out restricted ); // query out parameters

					// Only allowed is consulted; restricted is ignored. Unboxing happens inside
					// the try, so any failure here ends as false after the message is shown.
					if( (bool)allowed )
						isEnabled = true;
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
			return isEnabled;
		}

		public static void EnablePort( FirewallPortInformation portInfo )
		{
			try
			{
				INetFwMgr mgr = GetFirewallManager();
				if( mgr != null )
				{
					INetFwProfile profile = mgr.LocalPolicy.CurrentProfile;
					// GetTypeFromProgID returns null for an unknown ProgID instead of throwing,
					// hence the explicit check. The thrown exception lands in the catch below and
					// is only shown.
					Type type = Type.GetTypeFromProgID( "HNetCfg.FWOpenPort" );
					if( null == type )
						throw new Exception( "Unable to create port type" );

					INetFwOpenPort portToEnable = Activator.CreateInstance( type ) as INetFwOpenPort;
					if( portToEnable == null )
						throw new Exception( "Unable to enable port" );

					portToEnable.Name = portInfo.Description;
					switch( portInfo.IpProtocolType )
					{
						case IpProtocolTypeEnum.IpProtocolTypeUdp:
							portToEnable.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
							break;
						case IpProtocolTypeEnum.IpProtocolTypeTcp:
							portToEnable.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
							break;
					}
					portToEnable.Port = portInfo.Port;
					// The port is opened to every remote address, and the entry is created already
					// enabled.
					portToEnable.RemoteAddresses = "*";
					portToEnable.Enabled = true;

					profile.GloballyOpenPorts.Add( portToEnable );
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}
		}
		#endregion // Firewall Port Management

		#region Application Access Management

		/// <summary>
		/// With addAuthorization false this only checks the list. With true it adds an entry for
		/// appPath when none matches, then calls itself once with false to confirm the entry is now
		/// listed. A null appPath means the running executable's path. Matching is a
		/// case-insensitive comparison of the full image path, so C:\App\x.exe matches
		/// c:\app\X.EXE.
		/// </summary>
		public static bool ApplicationIsAuthorized( bool addAuthorization = false, string appPath = null )
		{
			if( appPath == null )
			{
				Process appProcess = Process.GetCurrentProcess();
				appPath = appProcess.MainModule.FileName;
			}

			try
			{
				INetFwMgr mgr = GetFirewallManager();
				if( mgr == null )
					return false;

				// The collection is enumerated as non-generic IEnumerable, so Cast<object> comes
				// before LINQ. Entries that are not INetFwAuthorizedApplication become null and
				// are skipped.
				var query = mgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Cast<object>()
					.Select( app => app as NetFwTypeLib.INetFwAuthorizedApplication )
					.Any( convertedApp => convertedApp != null &&
						string.Equals( convertedApp.ProcessImageFileName, appPath, StringComparison.CurrentCultureIgnoreCase )
						);
				if( query )
					return true;
			}
			catch( Exception ex )
			{
				MessageBox.Show( ex.Message );
			}

			// Reached when the app is not listed or the lookup failed. Without addAuthorization
			// this falls through to false.
			if( addAuthorization )
			{
				try
				{
					INetFwMgr mgr = GetFirewallManager();
					if( mgr != null )
					{
						INetFwProfile profile = mgr.LocalPolicy.CurrentProfile;
						Type type = Type.GetTypeFromProgID( "HNetCfg.FWAuthorizedApplication" );
						if( null == type )
							throw new Exception( "Unable to create authorized app type" );

						INetFwAuthorizedApplication appToEnable = Activator.CreateInstance( type ) as INetFwAuthorizedApplication;
						if( appToEnable == null )
							throw new Exception( "Unable to enable application" );

						// The full path serves as the display name too.
						appToEnable.Name = appPath;
						appToEnable.ProcessImageFileName = appPath;
						appToEnable.Enabled = true;

						profile.AuthorizedApplications.Add( appToEnable );

						// The recursive call passes false, so it goes only one level deep and
						// reports whether the new entry can now be found.
						return ApplicationIsAuthorized( false, appPath );
					}
				}
				catch( Exception ex )
				{
					MessageBox.Show( ex.Message );
				}
			}
			return false;
		}
		#endregion // Appication Access Management

		#region Diagnostics

		/// <summary>
		/// Maps the manager's profile type to text. "N/A" stays when the manager is null or the
		/// value is none of the three listed cases.
		/// </summary>
		public static string CurrentProfileType()
		{
			string strRetVal = "N/A";
			try
			{
				INetFwMgr mgr = GetFirewallManager();
				if( mgr != null )
				{
					switch( mgr.CurrentProfileType )
					{
						case NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_DOMAIN:
							strRetVal = "Domain";
							break;
						case NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_STANDARD:
							strRetVal = "Standard";
							break;
						case NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_CURRENT:
							strRetVal = "Current";
							break;
					}
				}
			}
			catch( Exception ex )
			{
				strRetVal = ex.Message;
			}
			return strRetVal;
		}
		#endregion // Diagnostics
	}

}//namespace
