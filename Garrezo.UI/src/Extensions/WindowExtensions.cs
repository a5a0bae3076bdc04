/*
 * Window helpers that keep a window inside the work area of the screen it is on, and remove or
 * disable title-bar buttons through native window styles or the system menu. Another helper shows
 * a PrintDialog over a chosen window. Each window helper creates the native handle first, so it
 * can run before the window is shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Garrezo.UI.Extensions {
    public static class WindowExtensions {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIdEnableItem, uint uEnable);
        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        private const uint SC_CLOSE = 0xF060;
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_MINIMIZEBOX = 0x00020000;

        /// <summary>
        /// Shrinks the window to fit the work area, then clamps its position so at least half its
        /// width and half its height stay on screen. For example, with a work area from 0 to 1920
        /// and a width of 800, Left 1700 becomes 1520 (1920 − 400), and a negative Left becomes 0.
        /// </summary>
        public static void EnsurePartiallyVisible(this Window window) {
            var helper = new WindowInteropHelper(window);
            helper.EnsureHandle();

            Forms.Screen screen = Forms.Screen.FromHandle(helper.Handle);
            var width = Math.Min((int)window.Width, screen.WorkingArea.Width);
            var height = Math.Min((int)window.Height, screen.WorkingArea.Height);
            window.Left = Math.Max(screen.WorkingArea.Left, Math.Min(screen.WorkingArea.Right - width / 2, (int)window.Left));
            window.Top = Math.Max(screen.WorkingArea.Top, Math.Min(screen.WorkingArea.Bottom - height / 2, (int)window.Top));
            window.Width = width;
            window.Height = height;
        }

        /// <summary>
        /// Uses the same clamping as EnsurePartiallyVisible but keeps the whole window inside the
        /// work area; with the same numbers, Left 1700 becomes 1120.
        /// </summary>
        public static void EnsureFullyVisible(this Window window) {
            WindowInteropHelper helper = new WindowInteropHelper(window);
            helper.EnsureHandle();

            var screen = Forms.Screen.FromHandle(helper.Handle);
            var width = Math.Min((int)window.Width, screen.WorkingArea.Width);
            var height = Math.Min((int)window.Height, screen.WorkingArea.Height);
            window.Left = Math.Max(screen.WorkingArea.Left, Math.Min(screen.WorkingArea.Right - width, (int)window.Left));
            window.Top = Math.Max(screen.WorkingArea.Top, Math.Min(screen.WorkingArea.Bottom - height, (int)window.Top));
            window.Width = width;
            window.Height = height;
        }

        /// <summary>
        /// Clears only the maximize-box bit of the window style and keeps all other style bits.
        /// </summary>
        public static void HideMaximizeButton(this Window window) {
            WindowInteropHelper helper = new WindowInteropHelper(window);
            helper.EnsureHandle();
            var handle = helper.Handle;
            var value = GetWindowLong(handle, GWL_STYLE);
            SetWindowLong(handle, GWL_STYLE, (value & ~WS_MAXIMIZEBOX));
        }

        public static void HideMinimizeAndMaximizeButtons(this Window window) {
            WindowInteropHelper helper = new WindowInteropHelper(window);
            helper.EnsureHandle();
            var handle = helper.Handle;
            var value = GetWindowLong(handle, GWL_STYLE);
            SetWindowLong(handle, GWL_STYLE, (value & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
        }

        /// <summary>
        /// Grays out the Close item of the system menu, which also disables the title-bar close
        /// button. A window without a system menu is left alone.
        /// </summary>
        public static void DisableCloseButton(this Window window) {
            WindowInteropHelper helper = new WindowInteropHelper(window);
            helper.EnsureHandle();
            var sysMenu = GetSystemMenu(helper.Handle, false);

            if (sysMenu != IntPtr.Zero) {
                EnableMenuItem(sysMenu, SC_CLOSE, MF_GRAYED);
            }
        }

        /// <summary>
        /// While ShowDialog runs, the application's main window is replaced by the given owner, and
        /// the finally block restores the previous one even if the dialog throws. When there was no
        /// main window, the owner is not set, and null is written back.
        /// </summary>
        public static bool? ShowDialog(this PrintDialog dialog, Window owner) {
            Window originalMainWindow = null;

            try {
                if (Application.Current != null && Application.Current.MainWindow != null) {
                    originalMainWindow = Application.Current.MainWindow;
                    Application.Current.MainWindow = owner;
                }

                return dialog.ShowDialog();
            } finally {
                if (Application.Current != null) {
                    Application.Current.MainWindow = originalMainWindow;
                }
            }
        }
    }
}
