/*
 * Presents one named property of an INotifyPropertyChanged publisher as an IViewModelProperty<T>.
 * Reads and writes use the supplied delegates or, when those are missing, reflection on the
 * publisher's property of that name. A PropertyChanged subscription for that name, tied to the
 * dispose stack, raises ValueChanged with a freshly read value.
 */
using System;
using System.ComponentModel;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Lambdas;
using Core.Shared.Utilities.Notifications;

namespace Core.Shared.Utilities.MVVM
{
    public sealed class ViewModelProperty<T> : DisposableObjectBase, IViewModelProperty<T>
    {
        private string PropertyName { get; }

        private Func<T> GetMethod { get; }
        private Action<T> SetMethod { get; }

        public ViewModelProperty(IDisposeStack disposeStack, INotifyPropertyChanged publisher, string propertyName, Func<T> getMethod = null, Action<T> setMethod = null) : base(disposeStack)
        {
            PropertyName = propertyName;
            // The no-op defaults stay in place only when reflection finds no getter or setter, as
            // for a read-only or write-only property.
            GetMethod = getMethod ?? (() => default);
            SetMethod = setMethod ?? (_ => { });

            // GetProperty looks up a public property by name, so a wrong name fails here at
            // construction with an ArgumentException.
            var property = publisher.GetType().GetProperty(propertyName);
            if (property == null)
            {
                throw new ArgumentException($"Can not retrieve {propertyName} from {publisher.GetHashCode()}");
            }
            // Every read goes through reflection, and the cast throws when the property's value is
            // not a T.
            if (getMethod == null && property.CanRead) GetMethod = () => (T)property.GetMethod.Invoke(publisher, null);
            if (setMethod == null && property.CanWrite) SetMethod = (T newValue) => property.SetMethod.Invoke(publisher, new object[] {newValue});

            // The handler reads the value through GetMethod, so ValueChanged carries the current
            // value rather than anything taken from the event arguments.
            publisher.AssociatePropertyChanged(DisposeStack, propertyName,
                _ => { ValueChanged.RaiseNotificationItf.Raise(GetMethod(), FunctionPresets.NoStop); }
            );
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so ValueChanged already exists
        /// when the subscription above is made.
        /// </summary>
        private Notification<T> ValueChanged { get; } = new Notification<T>("ValueChanged");

        INotification<T> IViewModelProperty<T>.ValueChanged => ValueChanged;
        string IProperty<T>.Name => PropertyName;
        T IProperty<T>.Value { get => GetMethod(); set => SetMethod(value); }
    }
}
