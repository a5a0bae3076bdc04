/*
 * Opens the log viewer as a resizable modeless WPF window owned by a host window handle, and later
 * asks that window's view model to close it. The static field is the only state shared by the two
 * methods, so a close request does nothing until a window has been shown.
 */
using System;
using Garrezo.Objects;
using Garrezo.UI.LogViewer;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.DataGrid;

namespace Garrezo.UI
{
	public class WPFLogViewerInterop
	{

		/// <summary>
		/// Holds only the most recently opened window; each display call overwrites it, so close
		/// requests reach only the latest window.
		/// </summary>
		static WpfWindow _logViewerWPFModelessWindow = null;

		public static void DisplayLogViewerWindow(IntPtr managedHWND, IMainUIState mainUIState)
		{
			// Without a log, only a message is shown and the field keeps its previous window.
			if (!LogViewerViewModel.CanCreateLogViewerViewModel)
			{
				MessageBox.Show("No experiment log has been created yet");
				return;
			}
			LogViewer.LogViewer userControl = new LogViewer.LogViewer();
			userControl.DataContext = new LogViewerViewModel(mainUIState);
			_logViewerWPFModelessWindow = WpfWindow.Create("Experiment Log", userControl);
			_logViewerWPFModelessWindow.ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
			// Manual sizing lets the fixed 750 by 400 size set below apply instead of fitting the
			// control.
			_logViewerWPFModelessWindow.SizeToContent = SizeToContent.Manual;
			_logViewerWPFModelessWindow.InteropHelper.Owner = managedHWND;
			_logViewerWPFModelessWindow.Width = 750;
			_logViewerWPFModelessWindow.Height = 400;
			_logViewerWPFModelessWindow.Show();
		}

		public static void RequestCloseLogViewerWindow()
		{
			if (_logViewerWPFModelessWindow != null && _logViewerWPFModelessWindow.Content != null &&
				_logViewerWPFModelessWindow.Content is FrameworkElement && (_logViewerWPFModelessWindow.Content as FrameworkElement).DataContext is IFireRequestClose)
			{
				// Closing goes through the view model's request rather than closing the window
				// directly.
				IFireRequestClose closeModeless = ((_logViewerWPFModelessWindow.Content as FrameworkElement).DataContext as IFireRequestClose);
				if (closeModeless != null)
					closeModeless.DoRequestClose();
			}
		}
	}
}
