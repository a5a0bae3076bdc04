/*
 * Extension methods for WPF windows that keep a window's position and size within the working area
 * of its monitor, strip the minimize and maximize boxes from its native style, and show a
 * PrintDialog with a chosen window as main window. Each window method first forces creation of the
 * Win32 handle with EnsureHandle, so it also works before the window is shown. The monitor is
 * found through Windows Forms Screen, and the style is changed through GetWindowLong and
 * SetWindowLong on GWL_STYLE.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Garrezo.AdvancedSearch.Helpers
{
    public static class WindowExtensions
    {
        // from winuser.h
        private const int GWL_STYLE = -16,
                          WS_MAXIMIZEBOX = 0x10000,
                          WS_MINIMIZEBOX = 0x20000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public static void EnsurePartiallyVisible(this Window window)
        {
            var wih = new WindowInteropHelper(window);
            // Creates the native window if it does not yet exist, so Screen.FromHandle has a real
            // handle to resolve to a monitor.
            wih.EnsureHandle();
            var screen = System.Windows.Forms.Screen.FromHandle(wih.Handle);

            // Capping the size first guarantees that the upper bound in the clamps below never
            // falls left of or above the working area's edge.
            var width = Math.Min((int)window.Width, screen.WorkingArea.Width);
            var height = Math.Min((int)window.Height, screen.WorkingArea.Height);

            // Left is held between the working area's left edge and the point where half the
            // window would pass the right edge; for example, with a working area of 0-1920, a
            // width of 800 and Left at 1700, Left becomes 1520.
            window.Left = Math.Max(screen.WorkingArea.Left, Math.Min(screen.WorkingArea.Right - width / 2, (int)window.Left));
            window.Top = Math.Max(screen.WorkingArea.Top, Math.Min(screen.WorkingArea.Bottom - height / 2, (int)window.Top));
            // Assigning the capped size shrinks a window larger than the working area.
            window.Width = width;
            window.Height = height;
        }

        public static void EnsureFullyVisible(this Window window)
        {
            var wih = new WindowInteropHelper(window);
            wih.EnsureHandle();
            var screen = System.Windows.Forms.Screen.FromHandle(wih.Handle);

            var width = Math.Min((int)window.Width, screen.WorkingArea.Width);
            var height = Math.Min((int)window.Height, screen.WorkingArea.Height);

            // The full width is subtracted here, so the whole window fits; with the same 0-1920
            // area, width 800 and Left 1700, Left becomes 1120.
            window.Left = Math.Max(screen.WorkingArea.Left, Math.Min(screen.WorkingArea.Right - width, (int)window.Left));
            window.Top = Math.Max(screen.WorkingArea.Top, Math.Min(screen.WorkingArea.Bottom - height, (int)window.Top));
            window.Width = width;
            window.Height = height;
        }

        public static void HideMaximizeButton(this Window window)
        {
            WindowInteropHelper wih = new WindowInteropHelper(window);
            wih.EnsureHandle();
            IntPtr handle = wih.Handle;

            // hide the maximize box
            var style = GetWindowLong(handle, GWL_STYLE);
            // Masking the current style clears only the maximize bit and keeps every other style
            // bit.
            SetWindowLong(handle, GWL_STYLE, style & ~WS_MAXIMIZEBOX);
        }

        public static void HideMinimizeButton(this Window window)
        {
            WindowInteropHelper wih = new WindowInteropHelper(window);
            wih.EnsureHandle();
            IntPtr handle = wih.Handle;

            // hide the minimize box
            var style = GetWindowLong(handle, GWL_STYLE);
            SetWindowLong(handle, GWL_STYLE, style & ~WS_MINIMIZEBOX);
        }

        public static void HideMinimizeAndMaximizeButtons(this Window window)
        {
            WindowInteropHelper wih = new WindowInteropHelper(window);
            wih.EnsureHandle();
            IntPtr handle = wih.Handle;

            // hide both minimize and maximize boxes
            var style = GetWindowLong(handle, GWL_STYLE);
            SetWindowLong(handle, GWL_STYLE, style & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX);
        }

        /// <summary>
        /// The owner temporarily becomes the application's main window while the dialog is shown,
        /// and the finally block puts the previous main window back even if showing throws.
        /// </summary>
        public static bool? ShowDialog(this PrintDialog dialog, Window owner)
        {
            Window currentWindow = null;
            try
            {
                // When there is no application or no main window, the dialog is shown without
                // changing MainWindow.
                if (Application.Current != null && Application.Current.MainWindow != null)
                {
                    currentWindow = Application.Current.MainWindow;
                    Application.Current.MainWindow = owner;
                }
                return dialog.ShowDialog();
            }
            finally
            {
                if (Application.Current != null)
                {
                    Application.Current.MainWindow = currentWindow;
                }
            }
        }
    }
}
