/*
 * Builds and shows the export options control as a modal WPF window owned by a native window
 * handle, and keeps the window in a static field. That field lets SetOwner parent other WPF
 * windows to the most recently created export window.
 */
using System;

namespace Garrezo.UI
{
    using System.Windows;
    using System.Windows.Interop;

    using Export;

    public  class WPFExportOptionsInterop
    {
        private static WpfWindow _exportOptionsWPFWindow; 

        public static void SetOwner(Window windowToBeOwned)
        {
            // Uses the window from the latest DisplayExportOptionsWindowModal call, so it must run
            // after that call.
            windowToBeOwned.Owner = _exportOptionsWPFWindow;
        }

        public static bool? DisplayExportOptionsWindowModal(IntPtr managedHWND)
        {
            ExportOptionsControl control = new ExportOptionsControl();
            control.DataContext = new ExportOptionsViewModel();
            _exportOptionsWPFWindow = WpfWindow.Create("Derived Data Output", control);
            _exportOptionsWPFWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
            _exportOptionsWPFWindow.SizeToContent = SizeToContent.Manual;
            _exportOptionsWPFWindow.ShowInTaskbar = false;
            // The width and height match the minimums, so the window opens at its smallest allowed
            // size and can only be enlarged.
            _exportOptionsWPFWindow.Width = 575;
            _exportOptionsWPFWindow.Height = 535;
            _exportOptionsWPFWindow.MinWidth = 575;
            _exportOptionsWPFWindow.MinHeight = 535;
            // Setting the owner through the interop helper ties the WPF window to the native
            // window handle; ShowDialog then blocks until the dialog closes.
            _exportOptionsWPFWindow.InteropHelper.Owner = managedHWND;
            return _exportOptionsWPFWindow.ShowDialog();
        }

    }
}
