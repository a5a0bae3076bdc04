using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace Garrezo.ProcessUtilities
{
	public static class GarrezoServiceManager
	{
		/// <summary>
		/// Keeps track of which services should be restored to their previous state.
		/// When Suspend is called on a service that happens to be disabled, we don't want that service to be 
		/// restored when Resume is called.
		/// </summary>
		private static readonly Dictionary<string, ServiceControllerStatus> ServiceRestoreStates = new Dictionary<string, ServiceControllerStatus>();

		/// <summary>
		/// Waits are capped at this many seconds; when they time out, the catch logs the error and
		/// the service is left as it is.
		/// </summary>
		private const double StatusTimeoutSeconds = 3;

		/// <summary>
		/// Suspends (stops) a service after storing its previous running state for restoration later.
		/// https://msdn.microsoft.com/en-us/library/system.serviceprocess.servicecontroller(v=vs.110).aspx
		/// </summary>
		public static void StopService( string serviceName )
		{
			try
			{
				ServiceController sc = new ServiceController( serviceName );
				// The status is recorded before stopping, so Resume knows whether the service was
				// running.
				if( !ServiceRestoreStates.ContainsKey( serviceName ) )
				{
					ServiceRestoreStates.Add( serviceName, sc.Status );
				}
				if( ServiceControllerStatus.Running == sc.Status )
				{
					sc.Stop();
				}
				// wait for the service to stop, but not too long
				sc.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromSeconds( StatusTimeoutSeconds ) );
				sc.Close();
			}
			catch( Exception ex )
			{
				Console.WriteLine( ex.Message );
			}
		}

		/// <summary>
		/// Restores a service to its previous running state, if the service exists in the ServiceRestoreStates dictionary.
		/// https://msdn.microsoft.com/en-us/library/system.serviceprocess.servicecontroller(v=vs.110).aspx
		/// </summary>
		public static void RestoreService( string serviceName )
		{
			// Services that were never stopped are left alone.
			if( !ServiceRestoreStates.ContainsKey( serviceName ) )
				return;
			
			try
			{
				ServiceController sc = new ServiceController( serviceName );
				ServiceControllerStatus initialStatus = ServiceRestoreStates[serviceName];
				// A pending status saved at stop time is treated like its settled state, Running
				// or Stopped.
				if( sc.Status != initialStatus )
				{
					switch( initialStatus )
					{
						case ServiceControllerStatus.Running:
						case ServiceControllerStatus.StartPending:
							if( sc.Status == ServiceControllerStatus.Stopped )
							{
								sc.Start();
								// wait for the service to start, but not too long
								sc.WaitForStatus( ServiceControllerStatus.Running, TimeSpan.FromSeconds( StatusTimeoutSeconds ) );
							}
							break;
						case ServiceControllerStatus.Stopped:
						case ServiceControllerStatus.StopPending:
							if( sc.Status == ServiceControllerStatus.Running )
							{
								sc.Stop();
								// wait for the service to stop, but not too long
								sc.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromSeconds( StatusTimeoutSeconds ) );
							}
							break;
					}
				}
				sc.Close();
			}
			catch( Exception ex )
			{
				Console.WriteLine( ex.Message );
			}
		}

		/// <summary>
		/// Gets the ServiceControllerStatus for a service that may or may not be installed 
		/// </summary>
		public static ServiceControllerStatus GetStatus( string serviceName )
		{
			var sc = new ServiceController( serviceName );
			ServiceControllerStatus status = sc.Status;
			sc.Close();
			return status;
		}

		/// <summary>
		/// For displaying in a UI
		/// </summary>
		public static string StatusText( string serviceName )
		{
			string result = "unknown";
			try
			{
				switch( GetStatus( serviceName ) )
				{
					case ServiceControllerStatus.ContinuePending: result = "Continue Pending"; break;
					case ServiceControllerStatus.PausePending: result = "Pause Pending"; break;
					case ServiceControllerStatus.Paused: result = "Paused"; break;
					case ServiceControllerStatus.Running: result = "Running"; break;
					case ServiceControllerStatus.StartPending: result = "Start Pending"; break;
					case ServiceControllerStatus.StopPending: result = "Stop Pending"; break;
					case ServiceControllerStatus.Stopped: result = "Stopped"; break;
				}
			}
			catch( Exception ex )
			{
				result = ex.Message;
			}
			return result;
		}

		public static void RestoreAllServices()
		{
			// note that ToList() creates a copy of the collection to avoid: 
			// InvalidOperationException: Collection was modified after the enumerator was instantiated
			foreach( var item in ServiceRestoreStates.ToList() )
			{
				RestoreService( item.Key );
			}
		}
	}

}//namespace
