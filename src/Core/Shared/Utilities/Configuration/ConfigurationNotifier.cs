/*
 * Holds one shared Updated notification per configuration model type, carrying the previous
 * configuration, the new one and a flag saying whether the configuration changed.
 */
using Core.Shared.Interfaces.Configuration;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Utilities.Notifications;

namespace Core.Shared.Utilities.Configuration
{
    public static class ConfigurationNotifier<T> where T : ConfigurationModel
    {
        public static Notification<(T oldConfig, T newConfig, bool configurationChanged)> Updated { get; }
            = new Notification<(T oldConfig, T newConfig, bool configurationChanged)>(nameof(Updated));
    }
}
