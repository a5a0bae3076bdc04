/*
 * Describes a Windows service or scheduled task that is either to be suspended during recording or
 * required to keep running, and can be serialized to XML with DataContractSerializer. Status,
 * IsRunning and NeedsSuspension are queried live on each read from GarrezoServiceManager or
 * GarrezoTaskScheduler, keyed by ProcessName. Suspend and Resume delegate to those classes, which
 * record the earlier state per name. Resume therefore changes only a name recorded by an earlier
 * Suspend. Both raise PropertyChanged for Status so bound views query again.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Xml;
using System.Runtime.Serialization;

namespace Garrezo.ProcessUtilities
{
	/// <summary>
	/// Used for keeping track of processes to suspend. 
	/// </summary>
	[DataContract]
	public class ProcessInformation : INotifyPropertyChanged
	{
		/// <summary>
		/// Selects which helper handles ProcessName: services go to GarrezoServiceManager, tasks to
		/// GarrezoTaskScheduler.
		/// </summary>
		public enum ProcessTypeEnum { ProcessTypeTask, ProcessTypeService }

		/// <summary>
		/// Some processes may not have a measurable pre-recording state. In that case, set the target to "Running".
		/// </summary>
		public enum ProcessTargetStateEnum { ProcessTargetStateSuspended, ProcessTargetStateRunning }

		/// <summary>
		/// The five DataMember properties are the only serialized state; every text and status
		/// property is computed from them or queried live.
		/// </summary>
		[DataMember]
		public string Description { get; set; }
		[DataMember]
		public string DisplayName { get; set; }
		[DataMember]
		public string ProcessName { get; set; }
		[DataMember]
		public ProcessTypeEnum ProcessType { get; set; }
		[DataMember]
		public ProcessTargetStateEnum ProcessTargetState { get; set; }

		public string ProcessTypeText
		{
			get
			{
				switch( ProcessType )
				{
					case ProcessInformation.ProcessTypeEnum.ProcessTypeTask: return "Windows Scheduled Task";
					case ProcessInformation.ProcessTypeEnum.ProcessTypeService: return "Windows Service";
				}
				return "<unknown>";
			}
		}
		public string ProcessTargetStateText
		{
			get
			{
				switch( ProcessTargetState )
				{
					case ProcessInformation.ProcessTargetStateEnum.ProcessTargetStateSuspended: return "Suspended";
					case ProcessInformation.ProcessTargetStateEnum.ProcessTargetStateRunning: return "Running";
				}
				return "<unknown>";
			}
		}

		public string Status
		{
			get
			{
				switch( ProcessType )
				{
					// A missing or inaccessible service yields the exception message instead of a
					// status word, because StatusText catches it.
					case ProcessTypeEnum.ProcessTypeService: return GarrezoServiceManager.StatusText( ProcessName ); // running, stopped, start pending
					case ProcessTypeEnum.ProcessTypeTask: return GarrezoTaskScheduler.QueryTaskState( ProcessName );
				}
				return "<unknown>";
			}
		}

		/// <summary>
		/// Some processes may be pre-disabled before recording for the duration, so we don't want to disable them more than temporarily,
		/// but do need to changes to their state during recording.
		/// </summary>
		public bool IsRunning
		{
			get
			{
				switch( ProcessType )
				{
					case ProcessTypeEnum.ProcessTypeService:
						try
						{
							// GetStatus throws when the service is not installed or cannot be
							// queried; that case counts as not running.
							return GarrezoServiceManager.GetStatus( ProcessName ) == ServiceControllerStatus.Running;
						}
						catch( Exception )
						{
							return false;
						}
					// Tasks have no running check here and always report false.
					case ProcessTypeEnum.ProcessTypeTask:
						return false;
				}
				return false;
			}
		}


		#region Windows Service and Scheduled Task Management

		public bool NeedsSuspension
		{
			get
			{
				switch( ProcessType )
				{
					case ProcessTypeEnum.ProcessTypeService:
						try
						{
							// Queries the service up to twice. StartPending also counts, so a
							// service that is still starting gets stopped too.
							return ( GarrezoServiceManager.GetStatus( ProcessName ) == ServiceControllerStatus.Running ) ||
							(  GarrezoServiceManager.GetStatus( ProcessName ) == ServiceControllerStatus.StartPending );
						}
						catch( Exception )
						{
							return false;
						}
					case ProcessTypeEnum.ProcessTypeTask:
						// A task needs suspension whenever it is enabled; a task that cannot be
						// found reports false.
						return GarrezoTaskScheduler.IsEnabled( ProcessName );
				}
				return false;
			}
		}

		public void Suspend()
		{
			switch( ProcessType )
			{
				case ProcessTypeEnum.ProcessTypeService:
					// StopService catches and prints its own errors. DisableTask throws, for
					// example FileNotFoundException for an unknown task, and that reaches the
					// caller.
					GarrezoServiceManager.StopService( ProcessName );
					break;
				case ProcessTypeEnum.ProcessTypeTask:
					GarrezoTaskScheduler.DisableTask( ProcessName );
					break;
			}
			// Raised after the change so bindings read Status again, which queries the system
			// anew.
			OnPropertyChanged( "Status" );
		}

		public void Resume()
		{
			switch( ProcessType )
			{
				case ProcessTypeEnum.ProcessTypeService:
					GarrezoServiceManager.RestoreService( ProcessName );
					break;
				case ProcessTypeEnum.ProcessTypeTask:
					GarrezoTaskScheduler.RestoreTaskState( ProcessName );
					break;
			}
			OnPropertyChanged( "Status" );
		}

		#endregion // Windows Service and Scheduled Task Management

		public void RefreshStatus()
		{
			OnPropertyChanged( "Status" );
		}

		public event PropertyChangedEventHandler PropertyChanged;

		//https://msdn.microsoft.com/en-us/library/system.componentmodel.inotifypropertychanged(v=vs.110).aspx
		protected virtual void OnPropertyChanged( string propertyName = null )
		{
			// Copying the delegate to a local keeps a handler that unsubscribes between the null
			// check and the call from causing a null invocation.
			PropertyChangedEventHandler handler = PropertyChanged;
			if( handler != null )
				handler( this, new PropertyChangedEventArgs( propertyName ) );
		}
	}

	public static class ProcessInformationSerializer
	{
		public static string SaveProcessList( System.Collections.Generic.List<ProcessInformation> taskList )
		{
			using( StringWriter tw = new StringWriter() )
			using( XmlTextWriter writer = new XmlTextWriter( tw ) )
			{
				DataContractSerializer serializer = new DataContractSerializer( typeof( System.Collections.Generic.List<ProcessInformation> ) );
				serializer.WriteObject( writer, taskList );
				return tw.ToString();
			}
		}

		public static System.Collections.Generic.List<ProcessInformation> LoadProcessList( string payload )
		{
			using( StringReader tr = new StringReader( payload ) )
			using( XmlTextReader reader = new XmlTextReader( tr ) )
			{
				// A payload containing a DTD makes reading throw instead of being processed, and
				// no external resource is resolved. The XML must hold a List<ProcessInformation>
				// as written by SaveProcessList.
				reader.DtdProcessing = DtdProcessing.Prohibit;
				reader.XmlResolver = null;
				DataContractSerializer serializer = new DataContractSerializer( typeof( System.Collections.Generic.List<ProcessInformation> ) );
				return ( System.Collections.Generic.List<ProcessInformation> )serializer.ReadObject( reader );
			}
		}
	}

}//namespace
