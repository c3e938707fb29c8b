using System;
using System.Collections.Generic;

namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// A set of stages that a deployment controller executes.
    /// </summary>
    public interface IDeploymentRecipe
    {
        ICollection<IDeploymentStage> Stages { get; }
        void CreateStages(IDeploymentModel deploymentModel);
        T GetStage<T>() where T : class, IDeploymentStage, IDisposable;
    }
}
