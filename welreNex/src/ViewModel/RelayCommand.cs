/*
 * Adapts delegates to WPF's ICommand. Both classes forward CanExecuteChanged to
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own after input and focus
 * changes, and the commands never raise it themselves. AsyncRelayCommand also keeps the task from
 * its last run and reports itself unavailable until that task completes.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;

namespace welreNex.ViewModel
{
    public class RelayCommand : ICommand
    {
        public RelayCommand(Action<object> execute) : this(execute, null) {}

        /// <summary>
        /// execute is required; a null canExecute means the command is always available.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");            

            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return this._canExecute == null || this._canExecute(parameter);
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

        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;
    }

    public class AsyncRelayCommand : IAsyncCommand
    {
        public AsyncRelayCommand(Func<object, Task> execute) : this(execute, null) {}
        public AsyncRelayCommand(Func<object, Task> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");
            
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// A running task makes CanExecute false, because IsCompleted is false until the task
        /// completes. This blocks re-entry while the command is busy.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            bool res = true;
            if (_executingTask != null)
                res = _executingTask.IsCompleted;

            return res && (this._canExecute == null || this._canExecute(parameter));
        }

        public event EventHandler CanExecuteChanged
        {
            add {CommandManager.RequerySuggested += value;}
            remove {CommandManager.RequerySuggested -= value; }
        }
        
        /// <summary>
        /// Execute returns once the delegate first awaits. Callers that need to wait for completion
        /// or observe exceptions should call ExecuteAsync, which returns the task.
        /// </summary>
        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        public async Task ExecuteAsync(object parameter)
        {
            // The task is stored before it is awaited so that CanExecute sees it as running; each
            // call replaces the previous task.
            _executingTask = _execute(parameter);
            await _executingTask;
        }

        Task _executingTask = null;        
        readonly Func<object, Task> _execute;
        readonly Predicate<object> _canExecute;        
    }
}
