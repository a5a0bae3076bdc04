/*
 * Holds the observable list of ProcessInformation entries read from an XML file and drives them as
 * a group. It suspends the entries targeted for suspension, checks that required services run, and
 * resumes every entry. LoadProcessList appends to the list, so loading twice duplicates entries.
 * Suspend failures other than the two skipped exception types are collected and reported together
 * in one exception.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garrezo.ProcessUtilities
{
	public class ProcessManager
	{
		private readonly ObservableCollection<ProcessInformation> _processes;

		public ObservableCollection<ProcessInformation> Processes
		{
			get
			{
				return _processes;
			}
		}

		public ProcessManager()
		{
			_processes = new ObservableCollection<ProcessInformation>();
		}

		public void LoadProcessList( string fileName )
		{
			try
			{
				using( StreamReader stream = new StreamReader( fileName ) )
				{
					string payload = stream.ReadToEnd();
					stream.Close();
					List<ProcessInformation> processList = ProcessInformationSerializer.LoadProcessList( payload );
					foreach( var process in processList )
					{
						_processes.Add( process );
					}
				}
			}
			catch( SerializationException )
			{
				// Only serialization errors are rewrapped with the file name; others, such as a
				// missing file, propagate unchanged.
				throw new Exception( string.Format( "Error reading file {0}", fileName ) );
			}
		}

		public void SuspendProcesses( bool suspendAll = false )
		{
			// generally we want to suspend all our processes, 
			// but allow the user to disable some processes if they really, really want to
			List<Exception> exceptions = new List<Exception>();
			foreach( var proc in _processes )
			{
				// suspendAll also suspends entries targeted Running; otherwise only entries
				// targeted Suspended are considered.
				if( suspendAll || proc.ProcessTargetState == ProcessInformation.ProcessTargetStateEnum.ProcessTargetStateSuspended )
				{
					try
					{
						// Stopped services and disabled tasks are skipped, so their state is never
						// recorded and a later Resume leaves them as they are.
						if( proc.NeedsSuspension )
							proc.Suspend();
					}
					catch( FileNotFoundException )
					{
					}
					catch( InvalidOperationException )
					{
					}
					catch( Exception ex )
					{
						// FileNotFoundException and InvalidOperationException are dropped above.
						// Any other exception is collected so the loop still tries every entry.
						exceptions.Add( ex );
					}
				}
			}
			if( exceptions.Count > 0 )
			{
				string message = string.Format( "Garrezo was unable to suspend the following external processes." + "\n" );
				foreach( var ex in exceptions )
				{
					message += $"\n{ex.Message}";
				}
				message += "\n\nThese processes may interfere with normal operation. Ensure that the processes are disabled, or restart the application with Administrator privileges.";
				// Thrown only after every entry has been tried; entries already suspended stay
				// suspended.
				throw new Exception( message );
			}
		}

		public void VerifyRunningServices()
		{
			List<string> notRunning = new List<string>();
			foreach( var proc in _processes )
			{
				// make sure the service is running
				if( ProcessInformation.ProcessTypeEnum.ProcessTypeService == proc.ProcessType &&
					ProcessInformation.ProcessTargetStateEnum.ProcessTargetStateRunning == proc.ProcessTargetState &&
					!proc.IsRunning )
				{
					// Only services targeted Running are checked. A service that cannot be queried
					// counts as not running through IsRunning.
					notRunning.Add( proc.DisplayName );
				}
			}
			if( notRunning.Count > 0 )
			{
				string message = string.Format( "{0} required service(s) not running.", notRunning.Count );
				foreach( string name in notRunning )
				{
					message += $"\n  {name}";
				}
				throw new Exception( message );
			}
		}

		public void ResumeProcesses()
		{
			foreach( var proc in _processes )
			{
				// Called for every entry regardless of target; the helpers leave unrecorded names
				// unchanged. An exception from a helper, such as a recorded task that can no
				// longer be found, ends the loop.
				proc.Resume();
			}
		}
	}

}//namespace
