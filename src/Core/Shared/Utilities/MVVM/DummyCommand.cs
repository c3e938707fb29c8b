/*
 * A command that does nothing: it is always executable, never executing, and it never raises
 * CanExecuteChanged.
 */
using System;
using System.Windows.Input;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;

namespace Core.Shared.Utilities.MVVM
{
    public sealed class DummyCommand : ICommandEx
    {
        bool ICommand.CanExecute(object parameter) => true;
        void ICommand.Execute(object parameter) {}
        /// <summary>
        /// The empty accessors store no handlers, so subscribing has no effect and nothing is ever
        /// raised.
        /// </summary>
        event EventHandler ICommand.CanExecuteChanged { add{} remove{} }
        bool ICommandEx.IsExecuting { get => false; set{} }
        void ICommandEx.RaiseCanExecuteChanged() {}
    }
}
