using System.Threading.Tasks;
using System.Windows.Input;

namespace welreNex.ViewModel
{
    /// <summary>
    /// A command whose work is a task the caller can await.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter);
    }
}
