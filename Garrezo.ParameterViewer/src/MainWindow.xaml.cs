/*
 * Gates startup on a license check and then hands the window to its view model. The constructor
 * reads the license, checks it against the system key, then requires the Review option; any
 * failure or exception shows a message and shuts the application down. Only when all three checks
 * pass does it set an ExperimentViewModel as the DataContext, which the closing handler later
 * notifies.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Garrezo.License;
using Garrezo.Logger;
using Garrezo.ParameterViewer.ViewModels;

namespace Garrezo.ParameterViewer
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
		private readonly string _programName = "Garrezo Parameter Viewer";

		public MainWindow()
		{
			InitializeComponent();
			GarrezoLogger.Info( "MainWindow constructor" );

			// Updated before each step so the catch block can log which call threw.
			string currentFunction = "new LicenseFile()";

			try
			{
				LicenseFile licenseFile = new LicenseFile();

				currentFunction = "licenseFile.ReadLicenseFromSystem();";
				licenseFile.ReadLicenseFromSystem();
				// Each failed check returns right after Shutdown, so DataContext is never
				// assigned.
				if( !licenseFile.IsLicenseLoaded )
				{
					MessageBox.Show( "Unable to load the Software License.", _programName );
					Application.Current.Shutdown();
					return;
				}

				currentFunction = "licenseFile.DoesLicenseMatchSystemKey()";
				if( !licenseFile.DoesLicenseMatchSystemKey() )
				{
					MessageBox.Show( "The Software License Key was not found.", _programName );
					Application.Current.Shutdown();
					return;
				}

				currentFunction = "licenseFile.IsOptionEnabled(LicenseOption.Review)";
				if( !licenseFile.IsOptionEnabled( LicenseOption.Review ) )
				{
					MessageBox.Show( "Review option not enabled.", _programName );
					Application.Current.Shutdown();
					return;
				}

				currentFunction = "new ExperimentViewModel";
				// The view model gets the window's RecentFileList control and the window itself.
				DataContext = new ExperimentViewModel( RecentFileList, this );
			}
			catch( Exception ex )
			{
				GarrezoLogger.InfoFormat( "MainWindow constructor caught exception: {0}", ex.Message );
				GarrezoLogger.InfoFormat( "during call to {0}", currentFunction );
				MessageBox.Show( ex.Message, _programName );
				Application.Current.Shutdown();
			}
		}

		#region Event Handlers

		public void OnListBoxItemPreviewMouseRightButtonDown( object sender, MouseButtonEventArgs eventArgs )
		{
			// Mark right mouse button presses on list box items as handled so the list box ignores them.
			eventArgs.Handled = true;
		}

		private void MainWindow_OnClosing( object sender, CancelEventArgs e )
		{
			// DataContext is not an ExperimentViewModel when startup stopped early, so closing
			// then skips the view model.
			if( !( DataContext is ExperimentViewModel experimentViewModel ) )
			{
				return;
			}

			experimentViewModel.OnClosing();
		}

		#endregion
	}
}
