/*
 * UI services: run an action after repaint, ask for confirmation, and notify.
 */
using System;

namespace Garrezo.UI
{
    public interface IUserInterface
    {
        void InvokeAfterRepaint(Action action);
        bool ConfirmAction(string message, string caption);
        void Notify(string message, string caption);
    }
}
