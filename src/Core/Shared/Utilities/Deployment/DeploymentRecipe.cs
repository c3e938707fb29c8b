/*
 * Base for a deployment recipe: a derived class fills the stage list in AddStages, and each stage
 * goes through AddStage, which both records it and pushes it onto the recipe's dispose stack.
 * CreateStages clears the list before asking for stages again, and GetStage looks stages up by
 * exact type.
 */
using System;
using System.Collections.Generic;
using Core.Shared.Interfaces.Deployment;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.Deployment
{
    #region public abstract class DeploymentRecipe : DisposableObjectBase, IDeploymentRecipe

    public abstract class DeploymentRecipe : DisposableObjectBase, IDeploymentRecipe
    {
        #region Private abstract members

        /// <summary>
        /// Called from CreateStages right after the list is cleared; stages registered here are
        /// what IDeploymentRecipe.Stages and GetStage see.
        /// </summary>
        protected abstract void AddStages(IDeploymentModel deploymentModel);

        #endregion

        #region Constructors

        protected DeploymentRecipe()
        {
        }

        #endregion

        #region Protected methods

        protected T AddStage<T>(T stage) where T : class, IDeploymentStage, IDisposable
        {
            Stages.Add(stage);
            return DisposeStack.Push(stage);
        }

        #endregion

        #region Private members

        private List<IDeploymentStage> Stages { get; } = new List<IDeploymentStage>();

        /// <summary>
        /// Matches the runtime type exactly, so a stage whose class derives from T is not found;
        /// returns the first match, or null when there is none.
        /// </summary>
        private T GetStage<T>()
            where T : class, IDeploymentStage, IDisposable
        {
            foreach (var stage in Stages)
                if (stage.GetType() == typeof(T))
                    return (T)stage;
            return null;
        }

        #endregion

        #region IDeploymentRecipe implementation

        ICollection<IDeploymentStage> IDeploymentRecipe.Stages => Stages.ToReadOnlyCopy();
        void IDeploymentRecipe.CreateStages(IDeploymentModel deploymentModel)
        {
            Stages.Clear();
            AddStages(deploymentModel);
        }
        T IDeploymentRecipe.GetStage<T>() => GetStage<T>();

        #endregion
    }

    #endregion
}
