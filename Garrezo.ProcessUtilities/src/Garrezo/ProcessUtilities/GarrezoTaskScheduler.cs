using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace Garrezo.ProcessUtilities
{
	public static class GarrezoTaskScheduler
	{
		/// <summary>
		/// Keeps track of which Tasks should be restored to their previous state.
		/// </summary>
		private static readonly Dictionary<string, bool> TaskRestoreStates = new Dictionary<string, bool>();

		/// <summary>
		/// Suspend (disable) a Windows Scheduled Task after storing its previous state
		/// </summary>
		/// <exception cref="System.IO.FileNotFoundException">Task not found</exception>
		public static void DisableTask( string taskName )
		{
			using( var ts = new TaskService() )
			{
				Task task = ts.FindTask( taskName, true );
				if( task == null )
				{
					// ProcessManager.SuspendProcesses silently ignores this exception, so a
					// missing task is not reported.
					throw new FileNotFoundException( string.Format( "Scheduled Task {0} was not found.", taskName ) );
				}
				else
				{
					bool initialState = task.Enabled;
					try
					{
						// Disabling may need administrator rights; the rethrow carries only the
						// task name so it can be listed in the failure message.
						task.Enabled = false; // cancel running
					}
					catch( UnauthorizedAccessException )
					{
						throw new Exception( $"{taskName}" );
					}
					// The state is stored only after disabling succeeds, so a failed disable is
					// never restored.
					if( !TaskRestoreStates.ContainsKey( taskName ) )
					{
						TaskRestoreStates.Add( taskName, initialState );
					}
				}
			}
		}

		/// <summary>
		/// Restore the task to its state before it was disabled.
		/// </summary>
		public static void RestoreTaskState( string taskName )
		{
			if( TaskRestoreStates.ContainsKey( taskName ) )
			{
				using( var ts = new TaskService() )
				{
					Task task = ts.FindTask( taskName, true );
					if( task == null )
						throw new ArgumentException( taskName );

					task.Enabled = TaskRestoreStates[taskName];
					// Removing the entry makes a second restore a no-op, unlike services.
					TaskRestoreStates.Remove( taskName );
				}
			}
		}

		/// <summary>
		///  For displaying in a UI
		/// </summary>
		public static string QueryTaskState( string taskName )
		{
			string rslt;
			using( var ts = new TaskService() )
			{
				Task task = ts.FindTask( taskName, true );
				if( task == null ) rslt = "Task not found";
				else rslt = task.Enabled ? "Enabled" : "Disabled";
			}
			return rslt;
		}

		/// <summary>
		/// Might be useful for programmatic treatment of the order in which to suspend/restore services.
		/// </summary>
		public static bool IsEnabled( string taskName )
		{
			bool rslt = false;
			using( var ts = new TaskService() )
			{
				Task task = ts.FindTask( taskName, true );
				// A missing task counts as disabled, so NeedsSuspension skips it.
				if( task == null ) rslt = false;
				else rslt = task.Enabled;
			}
			return rslt;
		}

		public static void RestoreAllTasks()
		{
			// note that ToList() creates a copy of the collection to avoid: 
			// InvalidOperationException: Collection was modified after the enumerator was instantiated
			foreach( var item in TaskRestoreStates.ToList() )
			{
				RestoreTaskState( item.Key );
			}
		}
	}

}//namespace
