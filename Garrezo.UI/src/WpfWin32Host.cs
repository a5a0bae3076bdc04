using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Garrezo.UI
{
    /// <summary>
    /// Hosts WPF content as a child window of a native window and keeps it sized to that parent's
    /// client area. Dispose releases the child window.
    /// </summary>
    public class WpfWin32Host : IDisposable
    {
        #region WIN32

        // See http://msdn.microsoft.com/en-us/library/ms632680(VS.85).aspx.
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        internal static extern bool SetWindowPos(
            IntPtr hWnd,
            IntPtr hWndInsertAfter,
            int x,
            int y,
            int cx,
            int cy,
            int flags);
        
        #endregion

        #region HELPERS

        private readonly HwndSource _hwndSource;
        private readonly FrameworkElement _content;

        /// <summary>
        /// WM_SIZE packs the client width in the low 16 bits of lParam and the height in the high
        /// 16 bits, e.g. 0x012C0190 gives width 400 and height 300.
        /// </summary>
        private static int LOWORD(IntPtr value) { return ((ushort)value.ToInt32() & (ushort)0xffff); }
        private static int HIWORD(IntPtr value) { return ((ushort)(value.ToInt32() >> 16) & (ushort)0xffff); }

        #endregion

        private const int WS_CHILD   = 0x40000000; 
        private const int WS_VISIBLE = 0x10000000; 
        private const int WM_SIZE = 0x0005;

        private WpfWin32Host(IntPtr hwnd, FrameworkElement content)
        {
            _content = content;
            var parameters = new HwndSourceParameters("WpfWin32Host", 0, 0)
            {
                // Required. Without this, the Host will display a 'flash' before displaying content.
                WindowClassStyle = 0, 
                // Required. Allows clicking on the hosting window (ie. to get focus) without interacting with this WPF content.
                WindowStyle = WS_CHILD | WS_VISIBLE,
                ExtendedWindowStyle = 0,
                ParentWindow = hwnd,
                HwndSourceHook = WndProc,
            };
 
            // MUST configure the text formatting mode BEFORE the content elements are loaded.
            TextOptions.SetTextFormattingMode(content, TextFormattingMode.Display); // Required. Default is 'ideal', making the content jump up when toggling between pages
            
            // The hook is attached through the parameters, so WM_SIZE can arrive before this
            // assignment completes; WndProc therefore checks the field for null.
            _hwndSource = new HwndSource(parameters);
            _hwndSource.RootVisual = content;
        }

        public void Dispose()
        {
            _hwndSource.Dispose();
        }

        public IntPtr Handle { get { return _hwndSource.Handle; } }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SIZE)
            {
                // Moves the child to the parent's origin and sizes it to the reported client area,
                // so the WPF content fills the parent on every resize.
                if (_hwndSource != null) { SetWindowPos(_hwndSource.Handle, IntPtr.Zero, 0, 0, LOWORD(lParam), HIWORD(lParam), 0); }
            }

            // Leaves handled false, so the message still gets default processing.
            return IntPtr.Zero;
        }

        public static WpfWin32Host Create(IntPtr hwnd, FrameworkElement content)
        {
            return new WpfWin32Host(hwnd, content);
        }
    }
}
