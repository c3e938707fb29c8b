/*
 * Implements ICommand around a delegate that runs synchronously, guarded by a predicate and an
 * IsExecuting flag so a running command refuses to start again. CanExecuteChanged is raised when
 * execution starts and again when it ends, so bound controls refresh. The non-generic RelayCommand
 * wraps parameterless delegates over an object parameter.
 */
using System;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Utilities.Dispatchers;

namespace Core.Shared.Utilities.MVVM
{
    public class RelayCommand<T> : ViewModelBase, ICommandEx
    {
        private event EventHandler CanExecuteChanged;

        private Action<T> ExecuteAction { get; }

        private Predicate<T> CanExecutePredicate { get; }

        protected bool IsExecuting
        {
            get { return GetProperty<bool>(); }
            set { SetProperty(value); }
        }

        public ICommandEx CommandExItf => this;

        public RelayCommand(IDisposeStack disposeStack, IDispatcher uiDispatcher, Action<T> execute, Predicate<T> canExecutePredicate = default)
            : base(disposeStack, uiDispatcher)
        {
            var type = typeof(T);

            // ICommand may pass null, and casting null to a non-nullable value type throws; so
            // RelayCommand<int> is rejected here while RelayCommand<int?> is allowed.
            if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
            {
                throw new InvalidOperationException("Only types with a default value of null can be assigned to the RelayCommand<T> type.");
            }

            ExecuteAction = execute ?? throw new ArgumentNullException();
            // Without a predicate the command is always executable, apart from the disposed and
            // running checks.
            CanExecutePredicate = canExecutePredicate ?? (_ => true);
        }

        protected bool CanExecute(T parameter = default)
        {
            // A disposed command never reports itself executable.
            if (IsDisposed)
            {
                return false;
            }

            // While IsExecuting is true, calls are refused, which blocks re-entry from inside the
            // action.
            return CanExecutePredicate(parameter) && IsExecuting == false;
        }

        protected void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual Task ExecuteAsync(T parameter = default)
        {
            if (CanExecute(parameter) == false)
            {
                return Task.CompletedTask;
            }

            // The finally block resets the flag and notifies listeners even when the action
            // throws; the exception still reaches the caller.
            IsExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                ExecuteAction(parameter);
            }
            finally
            {
                IsExecuting = false;
                RaiseCanExecuteChanged();
            }

            // The action has already finished when this completed task is returned; the method is
            // virtual so derived commands can supply real asynchronous work.
            return Task.CompletedTask;
        }

        bool ICommandEx.IsExecuting
        {
            get { return IsExecuting; }
            set { IsExecuting = value; }
        }

        void ICommandEx.RaiseCanExecuteChanged()
        {
            RaiseCanExecuteChanged();
        }

        bool System.Windows.Input.ICommand.CanExecute(object parameter)
        {
            return CanExecute((T)parameter);
        }

        event EventHandler System.Windows.Input.ICommand.CanExecuteChanged
        {
            add { CanExecuteChanged += value; }
            remove { CanExecuteChanged -= value; }
        }

        void System.Windows.Input.ICommand.Execute(object parameter)
        {
            // The returned task is not awaited.
            ExecuteAsync((T)parameter);
        }
    }

    public sealed class RelayCommand : RelayCommand<object>
    {
        /// <summary>
        /// The command parameter is ignored; a null canExecute counts as always true.
        /// </summary>
        public RelayCommand(IDisposeStack disposeStack, IDispatcher uiDispatcher, Action execute, Func<bool> canExecute = default)
            : base(disposeStack, uiDispatcher, (_) => execute(), (_) => canExecute?.Invoke() ?? true)
        { }
    }
}
