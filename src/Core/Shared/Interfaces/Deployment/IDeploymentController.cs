/*
 * Declares the controller that runs a recipe's stages and reports progress through Notifications,
 * State and FailReasons.
 */
using System;
using System.Collections.Generic;

namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// Executes a recipe's stages, and undoes them on request.
    /// </summary>
    public interface IDeploymentController
    {
        IDeploymentControllerNotifications Notifications { get; }
        IDeploymentModel Model { get; }
        IDeploymentRecipe Recipe { get; }
        DeploymentState State { get; }
        ICollection<string> FailReasons { get; }

        /// <summary>
        /// The recipe must be a class that is also IDisposable.
        /// </summary>
        void Deploy<T>(T deploymentRecipe) where T : class, IDeploymentRecipe, IDisposable;
        void UndoDeploy(bool restartApplication);
        void CancelDeployRequest();
    }
}
