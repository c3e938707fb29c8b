using System;

namespace Core.Shared.Interfaces.Dispatchers
{
    /// <summary>
    /// An error raised while a dispatcher ran an item; a handler sets Handled to keep the
    /// dispatcher running.
    /// </summary>
    public class DispatcherException
    {
        public bool DuringPost { get; set; }
        public Exception Exception { get; set; }
        public bool Handled { get; set; }
    }
}
