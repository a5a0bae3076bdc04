using System;
using System.Windows.Input;

namespace EVRALIX.ZALSAVIO.EApr
{
    /// <summary>
    /// Wraps delegates as an ICommand for the configuration dialog; a null canExecute means the
    /// command can always execute. The third argument names the command (the dialog passes null).
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute, string name)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
            Name = name;
        }

        public string Name { get; }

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
