using System.Windows;
using System.Windows.Forms;

namespace Garrezo.UI
{
    using System.Windows.Interop;

    public static class TaskModalMessageBox
    {
        #region public class methods

        /// <summary>
        /// Private WinForms overload. The public WPF overload funnels into it so every box goes
        /// through TaskModalDialogHandler.
        /// </summary>
        private static DialogResult Show(string text, string caption = "",
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            return TaskModalDialogHandler.ShowAsTaskModal(() =>
                System.Windows.Forms.MessageBox.Show(text, caption, buttons, icon));
        }

        /// <summary>
        /// Shows the windows message box as task modal.
        /// This method has the same parameters as the MessageBox.Show functions of WPF.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None)
        {
            // These casts rely on the WPF and WinForms enums sharing numeric values. For example,
            // OKCancel is 1 in both, Error is 16 in both, and a Yes result is 6 in both.
            return (MessageBoxResult)
                Show(text, caption, (MessageBoxButtons)button, (MessageBoxIcon)icon);
        }
        #endregion //public methods
    }
}
