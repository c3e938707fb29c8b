/*
 * Wraps an asynchronous delegate as a RelayCommand<T>. For as long as the awaited task runs, the
 * command is marked as executing, and CanExecuteChanged is raised before and after so that bound
 * controls can refresh. The non-generic form adapts a parameterless function and check to the
 * object-typed generic command.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.MVVM
{
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    public class AsyncRelayCommand<T> : RelayCommand<T>
    {
        private System.Func<T, Task> AsyncFunction { get; }

        private string DebuggerDisplay => $"{GetType().Name}, IsExecuting = {IsExecuting}";

        /// <summary>
        /// The base only receives a no-op synchronous action, so the real work runs only through
        /// the ExecuteAsync override below.
        /// </summary>
        public AsyncRelayCommand(IDisposeStack disposeStack, IDispatcher uiDispatcher, System.Func<T, Task> asyncFunction, System.Predicate<T> canExecutePredicate = null) : base(disposeStack, uiDispatcher, _ => { }, canExecutePredicate)
        {
            AsyncFunction = asyncFunction ?? throw new System.ArgumentNullException();
        }

        protected override async Task ExecuteAsync(T parameter = default(T))
        {
            // When CanExecute rejects the parameter, the method returns without running the
            // function or touching IsExecuting.
            if (!CanExecute(parameter))
            {
                return;
            }
            
            IsExecuting = true;
            RaiseCanExecuteChanged();
            
            try
            {
                await AsyncFunction(parameter);
            }
            finally
            {
                // Because this is in finally, IsExecuting is reset and listeners are told even
                // when the function throws; the exception still propagates to the awaiter.
                IsExecuting = false;
                RaiseCanExecuteChanged();
            }
        }
    }

    public sealed class AsyncRelayCommand : AsyncRelayCommand<object>
    {
        /// <summary>
        /// A null canExecute becomes a check that always returns true, and the object parameter is
        /// ignored by both lambdas.
        /// </summary>
        public AsyncRelayCommand(IDisposeStack disposeStack, IDispatcher uiDispatcher, System.Func<Task> asyncFunction, System.Func<bool> canExecute = null) : base(disposeStack, uiDispatcher, _ => asyncFunction(), _ => canExecute?.Invoke() ?? true)
        {
        }
    }
}
