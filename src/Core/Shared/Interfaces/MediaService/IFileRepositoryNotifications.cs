using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.Notifications;

namespace Core.Shared.Interfaces.MediaService
{
    /// <summary>
    /// Tells when a repository's devices come, change or go.
    /// </summary>
    public interface IFileRepositoryNotifications
    {
        INotification<DeviceModel> DeviceAdded { get; }
        INotification<DeviceModel> DeviceUpdated { get; }
        INotification<DeviceModel> DeviceRemoved { get; }
    }
}
