using System.Windows.Input;

namespace Core.Shared.Interfaces.MVVM
{
    /// <summary>
    /// A command that tells whether it is running and can be asked to re-query CanExecute.
    /// </summary>
    public interface ICommandEx : ICommand
    {
        bool IsExecuting { get; set; }
        void RaiseCanExecuteChanged();
    }
}
