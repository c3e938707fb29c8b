/*
 * Adapts a name plus getter and setter delegates to IProperty<T>. Each read or write of Value
 * calls the delegates directly, with no storage and no change notification of its own.
 */
using System;
using Core.Shared.Interfaces.MVVM;

namespace Core.Shared.Utilities.MVVM
{
    public sealed class Property<T> : IProperty<T>
    {
        private string PropertyName { get; }

        private Func<T> GetMethod { get; }
        private Action<T> SetMethod { get; }

        public Property(string propertyName, Func<T> getMethod, Action<T> setMethod)
        {
            PropertyName = propertyName;
            GetMethod = getMethod;
            SetMethod = setMethod;
        }

        string IProperty<T>.Name => PropertyName;
        T IProperty<T>.Value { get => GetMethod(); set => SetMethod(value); }
    }
}
