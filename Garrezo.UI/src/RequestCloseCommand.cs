/*
 * Command that can always execute and passes each Execute on to the wrapped object's
 * DoRequestClose, ignoring the parameter.
 */
using System;
using System.Windows.Input;

namespace Garrezo.UI
{
    public class RequestCloseCommand : ICommand
    {
        private IFireRequestClose _fireRequestClose;

        public RequestCloseCommand(IFireRequestClose fireRequestClose)
        {
            _fireRequestClose = fireRequestClose;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _fireRequestClose.DoRequestClose();
        }
    }
}
