/*
 * Reports each captured debug string with its time and sending process id.
 */
using System;
using Core.Shared.Interfaces.Notifications;

namespace Core.Shared.Interfaces.Process
{
    public interface IDebugMonitorNotifications
    {
        INotification<(DateTime timestamp, int processId, string message)> OnOutputDebugString { get; }
    }
}
