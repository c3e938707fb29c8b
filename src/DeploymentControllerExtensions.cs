/*
 * Blocks the calling thread until a deployment controller finishes, then reports whether it ended
 * in the Deployed state. The public method owns a ManualResetEventSlim, and the private overload
 * sets it from a DeploymentDone notification handler.
 */
using System.Threading;
using Core.Shared.Interfaces.Deployment;
using Core.Shared.Utilities;

public static class DeploymentControllerExtensions
{
    public static bool WaitForDeployed(this IDeploymentController deploymentController)
    {
        using (var manualResetEventSlim = new ManualResetEventSlim(false))
        {
            WaitForDeployed(deploymentController, manualResetEventSlim);
            return deploymentController.State == DeploymentState.Deployed;
        }
    }

    private static void WaitForDeployed(IDeploymentController deploymentController, ManualResetEventSlim deploymentDone)
    {
        // The handler is attached before State is checked, so a completion between the check and
        // the Wait still sets the event, and the subscription is disposed once waiting ends.
        using (deploymentController.Notifications.DeploymentDone.Associate(_ => deploymentDone.Set()))
        {
            // Wait has no timeout.
            if (deploymentController.State != DeploymentState.Deployed && deploymentController.State != DeploymentState.DeployFailed)
                deploymentDone.Wait();
        }
    }
}
