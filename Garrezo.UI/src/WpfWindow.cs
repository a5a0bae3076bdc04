/*
 * Shows WPF content in a non-resizable window sized to its content; when the content's DataContext
 * implements IRequestClose, the window can close only through that provider's RequestClose event.
 * Other close attempts are cancelled in OnClosing, and once Loaded the native system menu is
 * either removed or its Close item grayed. The Win32 window placement can also be read and applied
 * through the handle from the interop helper.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Garrezo.Objects;

namespace Garrezo.UI
{
    public class WpfWindow : Window
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
 
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        
        [DllImport("user32.dll")]
        static extern bool EnableMenuItem(IntPtr hMenu, uint uIdEnableItem, uint uEnable);

        [DllImport("user32.dll")]
        static extern bool SetWindowPlacement(IntPtr hWnd, [In] WindowPlacement lpwndpl);

        [DllImport("user32.dll")]
        static extern bool GetWindowPlacement(IntPtr hWnd, [In, Out] WindowPlacement lpwndpl);

        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        private const uint MF_BYCOMMAND = (uint)0x00000000L;
        private const uint MF_GRAYED = (uint)0x00000001L;
        private const uint SC_CLOSE = (uint)0xF060;

        /// <summary>
        /// Created in the constructor; its Handle is read by the Loaded handlers and the placement
        /// methods.
        /// </summary>
        private readonly WindowInteropHelper _interopHelper;
        /// <summary>
        /// Set only in Create when the content's DataContext is an IRequestClose provider.
        /// </summary>
        private bool _isRequestCloseRequired;
        /// <summary>
        /// Marks a close started by RequestClose, so OnClosing can tell it apart from a close by
        /// the user.
        /// </summary>
        private bool _wasCloseRequested;

        private WpfWindow()
        {
            _interopHelper = new WindowInteropHelper(this);
        }

        public void RequestClose()
        {
            try
            {
                // Set before Close because OnClosing runs inside Close and must already see it.
                _wasCloseRequested = true;
                Close();
            }
            catch (InvalidOperationException ex) //Legacy code from crashes: in case if the Window closes mid-init.
            {
                Console.WriteLine(ex.ToString());
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        { 
            base.OnClosing(e);

            // Cancels Alt+F4, the title bar button and other closes not routed through
            // RequestClose; windows without a provider close normally.
            if (_isRequestCloseRequired && !_wasCloseRequested) { e.Cancel = true;  }
        }

        public WindowInteropHelper InteropHelper
        {
            get
            {
                return _interopHelper;
            }
        }

        public static WpfWindow Create(string title, FrameworkElement content)
        {
            return Create(title, content, WindowMode.SystemMenuRemoved);
        }

        public static WpfWindow Create(string title, FrameworkElement content, WindowMode mode)
        {
            // NaN Width and Height together with SizeToContent let the content decide the window
            // size.
            var window = new WpfWindow
            {
                Title = title,
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = Double.NaN,
                Height = Double.NaN,
            };
            
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);

            // The DataContext is read once here, so setting a different one later does not rewire
            // closing.
            var requestCloseProvider = content.DataContext as IRequestClose;
            if (requestCloseProvider != null)
            {
                window._isRequestCloseRequired = true;
                // Deferred to Loaded so the native handle exists when the style or the system menu
                // is changed.
                if (mode == WindowMode.OnlyCloseDisabled) { window.Loaded +=((sender, args) => DisableCloseButton(window.InteropHelper.Handle)); }
                else { window.Loaded += ((sender, args) => RemoveSystemMenu(window.InteropHelper.Handle)); };
                
                requestCloseProvider.RequestClose += ((sender, args) => window.RequestClose());
            }

            return window;
        }

        static void RemoveSystemMenu(IntPtr hwnd)
        {
            int currentStyle = GetWindowLong(hwnd, GWL_STYLE);
            // Clearing WS_SYSMENU drops the system menu and with it the caption buttons.
            SetWindowLong(hwnd, GWL_STYLE, (currentStyle & ~WS_SYSMENU));
        }
        static void DisableCloseButton(IntPtr hwnd)
        {
            var hmenu = GetSystemMenu(hwnd, false);

            // Grays only the Close command and keeps the rest of the system menu.
            if (hmenu != IntPtr.Zero) { EnableMenuItem(hmenu, SC_CLOSE, MF_GRAYED); }
        }

        public WindowPlacement GetWindowPlacement()
        {
            var windowPlacement = new WindowPlacement();
            // The native call fills the passed object in place, which is then returned.
            GetWindowPlacement(InteropHelper.Handle, windowPlacement);
            return windowPlacement;
        }

        public void SetWindowPlacement(WindowPlacement windowPlacement)
        {
            SetWindowPlacement(InteropHelper.Handle, windowPlacement);
        }
    }
}
