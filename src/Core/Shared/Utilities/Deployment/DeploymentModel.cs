/*
 * Holds the services a deployment needs: command-line arguments, log generator, main and
 * notification dispatchers, configuration and session. Values are fixed at construction and
 * exposed only through the explicit IDeploymentModel implementation, so code holding the concrete
 * type must use the interface to read them. The controller takes its main dispatcher from here,
 * and recipes receive the model in CreateStages.
 */
using Core.Shared.Interfaces.Configuration;
using Core.Shared.Interfaces.Deployment;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Process;

namespace Core.Shared.Utilities.Deployment
{
  public sealed class DeploymentModel : IDeploymentModel
  {
    #region Constructors

    /// <summary>
    /// Arguments are stored as given, with no null checks.
    /// </summary>
    public DeploymentModel(ICommandLineArguments commandLineArguments,
                           ILogGenerator logGenerator,
                           IDispatcher mainDispatcher,
                           IDispatcher dispatcherForNotifications,
                           ConfigurationModel configuration,
                           SessionModel session)
    {
      CommandLineArguments = commandLineArguments;
      LogGenerator = logGenerator;
      MainDispatcher = mainDispatcher;
      DispatcherForNotifications = dispatcherForNotifications;
      Configuration = configuration;
      Session = session;
    }

    #endregion Constructors

    #region Properties

    ICommandLineArguments CommandLineArguments { get; }
    ILogGenerator LogGenerator { get; }
    IDispatcher MainDispatcher { get; }
    IDispatcher DispatcherForNotifications { get; }
    ConfigurationModel Configuration { get; }
    SessionModel Session { get; }

    #endregion Properties

    #region Explicit Interface
    
    /// <summary>
    /// Each interface member returns the matching private property unchanged.
    /// </summary>
    ICommandLineArguments IDeploymentModel.CommandLineArguments => CommandLineArguments;
    ILogGenerator IDeploymentModel.LogGenerator => LogGenerator;
    IDispatcher IDeploymentModel.MainDispatcher => MainDispatcher;
    IDispatcher IDeploymentModel.DispatcherForNotifications => DispatcherForNotifications;
    ConfigurationModel IDeploymentModel.Configuration => Configuration;
    SessionModel IDeploymentModel.Session => Session;
    #endregion Explicit Interface
  }
}
