using Core.Shared.Interfaces.Configuration;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Process;

namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// The shared services that a recipe's stages are built from.
    /// </summary>
    public interface IDeploymentModel
    {
        ICommandLineArguments CommandLineArguments { get; }
        ILogGenerator LogGenerator { get; }
        IDispatcher MainDispatcher { get; }
        IDispatcher DispatcherForNotifications { get; }
        ConfigurationModel Configuration { get; }
        SessionModel Session { get; }
    }
}
