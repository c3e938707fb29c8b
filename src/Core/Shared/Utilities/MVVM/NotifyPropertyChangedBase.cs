/*
 * A view-model base that keeps property values in a dictionary keyed by property name and raises
 * PropertyChanged when a setter stores a new value. All setters go through one SetPropertyAsync
 * pipeline: read the old value, run an optional pre step that can veto, skip equal values, store,
 * run an optional post step, then notify. Computed read-only properties record their names on
 * first read so that InvalidateProperties can announce them again. Commands created with a
 * can-execute check are kept so that InvalidateCommands can refresh them. Each created command
 * receives the dispose stack and UI dispatcher given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.MVVM
{
    public class NotifyPropertyChangedBase : DisposableObjectBase, INotifyPropertyChanged, IRaiseNotifyPropertyChanged
    {
        /// <summary>
        /// The event is private, and subscribers attach through the explicit INotifyPropertyChanged
        /// implementation below.
        /// </summary>
        private event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Values are boxed as object, keyed by the caller's member name. GetPropertyValue casts
        /// them back, so reading with a type other than the one stored throws InvalidCastException.
        /// </summary>
        protected Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        protected List<string> ReadOnlyProperties { get; } = new List<string>();
        protected List<ICommandEx> Commands { get; } = new List<ICommandEx>();

        /// <summary>
        /// This stays null when a constructor without a dispatcher is used, and created commands
        /// then receive null.
        /// </summary>
        public IDispatcher UIDispatcher { get; }

        protected NotifyPropertyChangedBase()
        {            
        }

        protected NotifyPropertyChangedBase(IDispatcher uiDispatcher)
        {
            UIDispatcher = uiDispatcher;
        }

        protected NotifyPropertyChangedBase(IDisposeStack disposeStack) : base(disposeStack)
        {
        }

        protected NotifyPropertyChangedBase(IDisposeStack disposeStack, IDispatcher uiDispatcher) : base(disposeStack)
        {
            UIDispatcher = uiDispatcher;
        }

        protected ICommandEx CreateCommand(Action action, Func<bool> canExecute = null)
        {
            // A command is tracked for InvalidateCommands only when a canExecute check is given.
            // Without one its answer never changes, so refreshing it would be pointless.
            return AddCommand(new RelayCommand(DisposeStack, UIDispatcher, action, canExecute), canExecute != null);
        }

        protected ICommandEx CreateCommand<T>(Action<T> action, Predicate<T> canExecute = null)
        {
            return AddCommand(new RelayCommand<T>(DisposeStack, UIDispatcher, action, canExecute), canExecute != null);
        }

        protected ICommandEx CreateCommand(Func<Task> action, Func<bool> canExecute = null)
        {
            return AddCommand(new AsyncRelayCommand(DisposeStack, UIDispatcher, action, canExecute), canExecute != null);
        }

        protected ICommandEx CreateCommand<T>(Func<T, Task> action, Predicate<T> canExecute = null)
        {
            return AddCommand(new AsyncRelayCommand<T>(DisposeStack, UIDispatcher, action, canExecute), canExecute != null);
        }

        protected void InvalidateCommands()
        {
            foreach (var command in Commands)
            {
                command.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// This only reaches names that ReadOnlyProperty has recorded, so a computed property that
        /// has never been read is not announced.
        /// </summary>
        protected void InvalidateProperties()
        {
            foreach (var property in ReadOnlyProperties)
            {
                RaisePropertyChangedEvent(property);
            }
        }

        #region Getters / Setters

        protected T ReadOnlyProperty<T>(Func<T> dynamicProperty, [CallerMemberName] string propertyName = null)
        {
            // The Contains check keeps each name once, so InvalidateProperties raises each event a
            // single time.
            if (!ReadOnlyProperties.Contains(propertyName))
            {
                ReadOnlyProperties.Add(propertyName);
            }
            // The value is computed again on every read and never cached.
            return dynamicProperty();
        }

        protected T GetProperty<T>(bool throwWhenNotSet = false, T defaultValue = default, [CallerMemberName] string propertyName = null)
        {
            var (found, value) = GetPropertyValue<T>(propertyName);
            if (!found & throwWhenNotSet)
            {
                throw new InvalidOperationException($"{propertyName} has no value set!");
            }

            // A stored value wins even when it is default: if 0 was stored and defaultValue is 5,
            // the result is 0.
            return found ? value : defaultValue;
        }

        protected T GetProperty<T>(T defaultValue, [CallerMemberName] string propertyName = null)
            => GetProperty(false, defaultValue, propertyName);

        protected T SetProperty<T>(T newValue, Action<(T oldValue, T newValue)> post, [CallerMemberName] string propertyName = null)
            => SetProperty(newValue, null, post, propertyName);

        /// <summary>
        /// This passes an equality comparer and no pre or post step, so it only stores the value
        /// and notifies when the value changes.
        /// </summary>
        protected T SetProperty<T>(T newValue, string propertyName)
            => SetPropertyAsync(newValue, args => Equals(args.oldValue, args.newValue), propertyName: propertyName).GetSafeResult();

        /// <summary>
        /// The synchronous pre and post steps are wrapped in tasks that are already completed, so
        /// the async pipeline finishes before GetSafeResult is reached. A null pre step allows the
        /// change.
        /// </summary>
        protected T SetProperty<T>(T newValue, Func<(T oldValue, T newValue), bool> pre = null,
            Action<(T oldValue, T newValue)> post = null, [CallerMemberName] string propertyName = null)
            => SetPropertyAsync(newValue, 
                args => Equals(args.oldValue, args.newValue),
                args => Task.FromResult(pre?.Invoke(args) ?? true), 
                args =>
                {
                    post?.Invoke(args);
                    return Task.CompletedTask;
                },
                propertyName).GetSafeResult();

        protected Task<T> SetPropertyAsync<T>(T newValue, Func<(T oldValue, T newValue), Task<bool>> pre = null,
            Func<(T oldValue, T newValue), Task> post = null, [CallerMemberName] string propertyName = null) 
            => SetPropertyAsync(newValue, args => Equals(args.oldValue, args.newValue), pre, post, propertyName);

        protected async Task<T> SetPropertyAsync<T>(T newValue, Func<(T oldValue, T newValue), bool> comparer, Func<(T oldValue, T newValue), Task<bool>> pre = null,
            Func<(T oldValue, T newValue), Task> post = null, [CallerMemberName] string propertyName = null)
        {
            // An empty name is rejected because string.Empty is what
            // RaiseAllPropertiesChangedEvent uses to mean all properties.
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException(@"propertyName can not be null or empty", nameof(propertyName));
            }

            var (present, value) = GetPropertyValue<T>(propertyName);

            if (pre != null)
            {
                // A veto returns the current value (default if never set), and nothing is stored
                // or raised. The pre step runs before the equality check, so it also sees
                // assignments that do not change the value.
                if (!await pre((value, newValue)))
                {
                    return value;
                }
            }

            // Equality is only checked when a value was already stored. So a first Offset = 0.0
            // stores the value and raises the event, and a second Offset = 0.0 returns here.
            if (present && comparer((value, newValue)))
            {
                return newValue;
            }

            // The value is stored before post runs, so code in post that reads the property sees
            // the new value. PropertyChanged fires only after post completes.
            Properties[propertyName] = newValue;

            if (post != null)
            {
                await post((value, newValue));
            }

            RaisePropertyChangedEvent(propertyName);
            return newValue;
        }

        #endregion Getters / Setters
        #region Raise events

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            // The event is raised on the calling thread; UIDispatcher is not used here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaiseAllPropertiesChangedEvent()
        {
            // An empty property name tells PropertyChanged listeners that all properties may have
            // changed.
            RaisePropertyChangedEvent(string.Empty);
        }

        #endregion

        private (bool found, T value) GetPropertyValue<T>(string propertyName)
        {
            if (!Properties.ContainsKey(propertyName))
            {
                return (false, default);
            }
            return (true, (T)Properties[propertyName]);
        }

        /// <summary>
        /// Untracked commands are still returned to the caller; they are simply left out of
        /// Commands.
        /// </summary>
        private ICommandEx AddCommand(ICommandEx command, bool partOfInvalidateCommands)
        {
            if (partOfInvalidateCommands)
            {
                Commands.Add(command);
            }

            return command;
        }

        #region Interface Implementations

        /// <summary>
        /// These expose the explicitly implemented interfaces, whose members cannot otherwise be
        /// reached through the class type.
        /// </summary>
        public INotifyPropertyChanged NotifyPropertyChangedItf => this;
        public IRaiseNotifyPropertyChanged RaiseNotifyPropertyChangedItf => this;

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add => PropertyChanged += value;
            remove => PropertyChanged -= value;
        }

        void IRaiseNotifyPropertyChanged.RaisePropertyChangedEvent(string propertyName) =>
            RaisePropertyChangedEvent(propertyName);

        void IRaiseNotifyPropertyChanged.RaiseAllPropertiesChangedEvent() => 
            RaiseAllPropertiesChangedEvent();

        #endregion Interface Implementations
    }
}
