/*
 * Adapts a pair of delegates to ICommand so a view model can expose commands to WPF bindings.
 * Execute calls the action. With no predicate, the command can always run. CanExecuteChanged
 * forwards to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own schedule
 * and the class never raises the event itself.
 */
using System;
using System.Windows.Input;

namespace Garrezo.ParameterViewer
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // The action must not be null. The predicate may be null.
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute; _canExecute = canExecute;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
