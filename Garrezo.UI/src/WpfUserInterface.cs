using System;
using System.Windows;
using System.Windows.Threading;

namespace Garrezo.UI
{
    public class WpfUserInterface : IUserInterface
    {
        public void InvokeAfterRepaint(Action action)
        { 
            // Queued at Background priority on the current thread's dispatcher, so the action runs
            // only after pending work and rendering, not synchronously.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, action);
        }

        public bool ConfirmAction(string message, string caption)
        {
            // Any result other than OK counts as a refusal, including a closed dialog.
            return TaskModalMessageBox.Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        public void Notify(string message, string caption)
        {
            TaskModalMessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
