/*
 * Runs an action on a control's UI thread.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    public static class ControlDispatchUtil
    {
        public static void Dispatch(Control ctrl, Action action)
        {
            if (ctrl.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // Called off the UI thread, Invoke blocks the caller until the action has
                // finished.
                ctrl.Dispatcher.Invoke(DispatcherPriority.Normal, action);
            }
        }
    }
}
