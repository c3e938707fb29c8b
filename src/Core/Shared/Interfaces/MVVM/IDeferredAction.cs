using System;

namespace Core.Shared.Interfaces.MVVM
{
    /// <summary>
    /// An action that runs once after the last Defer call's delay has passed; Defer() uses the
    /// default delay given at creation.
    /// </summary>
    public interface IDeferredAction
    {
        TimeSpan? DefaultDeferDelay { get; }
        bool Deferring { get; }
        bool IgnoreDefers { get; set; }

        void Defer();
        void Defer(TimeSpan delay);
        void Abort();
    }
}
