/*
 * Tests the deployment controller with stages that write each execution and undo into a shared
 * journal. The tests check that stages run after their inputs and on the dispatcher their target
 * names, that undo covers only stages that succeeded and goes newest first, that a failing stage
 * or a cancel request cancels the stages still waiting, and that a stage's shutdown request undoes
 * the deployment once it is done. The test class builds main and notification dispatchers, a model
 * and a controller on one dispose stack. It records each controller notification in order and sets
 * events on Done and Undone for the tests to wait on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core.Shared.Interfaces.Configuration;
using Core.Shared.Interfaces.Deployment;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Utilities.Deployment;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// A configuration and a session as an application hands them to its stages.
    /// </summary>
    internal sealed class StageConfiguration : ConfigurationModel
    {
    }

    internal sealed class StageSession : SessionModel
    {
    }

    /// <summary>
    /// A stage as an application writes one: it notes in the journal when it has executed ("+Name")
    /// and when it is undone ("-Name"), and checks that it runs on the dispatcher its target asks for.
    /// </summary>
    internal sealed class JournalStage(string name, DeploymentStageTarget target, ConcurrentQueue<string> journal, params IDeploymentStage[] inputs)
        : DeploymentStage(target)
    {
        /// <summary>
        /// Succeeds by default; tests replace it to sleep, fail, throw, block or request shutdown.
        /// </summary>
        public Func<JournalStage, Result> Work { get; set; } = _ => Result.OK();

        /// <summary>
        /// True only when the stage ran on its deployment dispatcher's thread, and that dispatcher
        /// is the main one exactly when the target is MainThread.
        /// </summary>
        public bool RanOnItsDispatcher { get; private set; }

        /// <summary>
        /// What the stage got from the model while executing; tests compare it by reference with
        /// the objects they handed in.
        /// </summary>
        public (ConfigurationModel Configuration, SessionModel Session, IDispatcher Notifications) Seen { get; private set; }

        protected override IEnumerable<IDeploymentStage> InputStages => inputs;

        protected override Result Execute(IDisposeStack disposeStack)
        {
            RanOnItsDispatcher = DeploymentDispatcher.AmIOnYourThread() &&
                                 (DeploymentStageTarget == DeploymentStageTarget.MainThread) == (DeploymentDispatcher == MainDispatcher);
            Seen = (GetConfiguration<StageConfiguration>(), GetSession<StageSession>(), DispatcherForNotifications);
            // The journal entry is written in finally, so a Work that throws still records
            // "+Name"; the failing-stage test expects "+B" in both of its cases.
            try
            {
                return Work(this);
            }
            finally
            {
                journal.Enqueue("+" + name);
            }
        }

        /// <summary>
        /// The failing-stage test shows that only stages that succeeded reach this, since B never
        /// gets "-B".
        /// </summary>
        protected override Result DeExecute()
        {
            journal.Enqueue("-" + name);
            return Result.OK();
        }

        /// <summary>
        /// Lets a stage's Work delegate call the protected RequestShutdown.
        /// </summary>
        public void Shutdown(bool restartApplication) => RequestShutdown(restartApplication);
    }

    /// <summary>
    /// A recipe as an application writes one: it adds the stages it was given.
    /// </summary>
    internal sealed class ListRecipe(params JournalStage[] stages) : DeploymentRecipe
    {
        protected override void AddStages(IDeploymentModel deploymentModel)
        {
            foreach (var stage in stages)
            {
                AddStage(stage);
            }
        }
    }

    public class DeploymentTests : IDisposable
    {
        private readonly DisposeStack disposeStack = new();
        private readonly ConcurrentQueue<string> journal = new();
        private readonly StageConfiguration configuration = new();
        private readonly StageSession session = new();
        private readonly IDispatcher notifications;
        private readonly IDeploymentController controller;
        /// <summary>
        /// Names of the controller notifications in the order they were raised; the tests compare
        /// whole sequences.
        /// </summary>
        private readonly ConcurrentQueue<string> raised = new();
        /// <summary>
        /// Notifications arrive on the notifications dispatcher, so tests wait on these events
        /// before reading what the handlers wrote.
        /// </summary>
        private readonly ManualResetEventSlim done = new();
        private readonly ManualResetEventSlim undone = new();
        /// <summary>
        /// Written by the Done handler before done is set, so a test that has waited on done reads
        /// the final value.
        /// </summary>
        private (bool Success, ICollection<string> FailReasons) doneArgument;

        public DeploymentTests()
        {
            Logging.Ensure();
            var main = new Dispatcher(disposeStack, "Main", "Main Dispatcher");
            notifications = new Dispatcher(disposeStack, "Notifications", "Notifications Dispatcher");
            // The configuration and session passed here are the instances the stages must get back
            // from GetConfiguration and GetSession.
            var model = new DeploymentModel(new Process.CommandLineArguments(Array.Empty<string>()), LogFactory.LogGenerator, main, notifications, configuration, session);
            controller = new DeploymentController(disposeStack, notifications, model, 2).DeploymentControllerItf;

            controller.Notifications.DeploymentStarted.Associate(disposeStack, () => raised.Enqueue("Started"));
            controller.Notifications.DeploymentDone.Associate(disposeStack, argument =>
            {
                raised.Enqueue("Done");
                doneArgument = argument;
                done.Set();
            });
            controller.Notifications.UndoDeploymentStarted.Associate(disposeStack, () => raised.Enqueue("UndoStarted"));
            // The argument is the restart flag passed to UndoDeploy, recorded as "Undone True" or
            // "Undone False".
            controller.Notifications.DeploymentUndone.Associate(disposeStack, restart =>
            {
                raised.Enqueue("Undone " + restart);
                undone.Set();
            });
        }

        public void Dispose() => disposeStack.Dispose();

        private JournalStage Stage(string name, DeploymentStageTarget target, params IDeploymentStage[] inputs) => new(name, target, journal, inputs);

        /// <summary>
        /// WaitForDeployed blocks without a limit, so it runs on a thread of its own (not the pool,
        /// which the stages wait on) and is given a few seconds.
        /// </summary>
        private bool WaitForDeployed()
        {
            var deployed = false;
            var waiter = new Thread(() => deployed = controller.WaitForDeployed()) { IsBackground = true };
            waiter.Start();
            Assert.True(waiter.Join(Bounded.Timeout), "WaitForDeployed did not return in time");
            // Read after Join returns, so the value the waiter thread wrote is seen.
            return deployed;
        }

        [Fact]
        public void Deploy_RunsEachStageAfterItsInputsOnItsDispatcher_AndUndoDeployUndoesThemNewestFirst()
        {
            // A sleeps 50 ms on the main thread while B, C and D each wait for their input, so the
            // journal order A, B, C, D shows each stage waits for its inputs to finish.
            var a = Stage("A", DeploymentStageTarget.MainThread);
            a.Work = _ =>
            {
                Thread.Sleep(50);
                return Result.OK();
            };
            var b = Stage("B", DeploymentStageTarget.DeploymentThread, a);
            var c = Stage("C", DeploymentStageTarget.DeploymentThread, b);
            var d = Stage("D", DeploymentStageTarget.MainThread, c);

            controller.Deploy(new ListRecipe(a, b, c, d));

            Assert.True(WaitForDeployed());
            Bounded.Wait(done);
            Assert.True(doneArgument.Success);
            Assert.Empty(doneArgument.FailReasons);
            Assert.Equal(DeploymentState.Deployed, controller.State);
            Assert.Empty(controller.FailReasons);
            Assert.Equal(new[] { "+A", "+B", "+C", "+D" }, journal);
            Assert.All(new[] { a, b, c, d }, stage => Assert.True(stage.RanOnItsDispatcher));
            Assert.Same(configuration, a.Seen.Configuration);
            Assert.Same(session, a.Seen.Session);
            Assert.Same(notifications, a.Seen.Notifications);

            // Undo without restart; the flag comes back in DeploymentUndone as False.
            controller.UndoDeploy(false);

            Bounded.Wait(undone);
            // The undo entries run D, C, B, A, the reverse of execution.
            Assert.Equal(new[] { "+A", "+B", "+C", "+D", "-D", "-C", "-B", "-A" }, journal);
            Assert.Equal(new[] { "Started", "Done", "UndoStarted", "Undone False" }, raised);
            Assert.Equal(DeploymentState.DeployUndone, controller.State);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Deploy_AFailingStageCancelsTheWaitingOnes_AndOnlySucceededStagesAreUndone(bool throws)
        {
            var a = Stage("A", DeploymentStageTarget.DeploymentThread);
            var b = Stage("B", DeploymentStageTarget.DeploymentThread, a);
            // Both ways of failing, a failed Result and a thrown exception, must end the same way,
            // with "boom in B" in the single fail reason.
            b.Work = _ => throws ? throw new InvalidOperationException("boom in B") : Result.Failed("boom in B");
            var c = Stage("C", DeploymentStageTarget.MainThread, b);

            controller.Deploy(new ListRecipe(a, b, c));

            Assert.False(WaitForDeployed());
            Bounded.Wait(done);
            Assert.False(doneArgument.Success);
            Assert.Contains("boom in B", Assert.Single(doneArgument.FailReasons));
            Assert.Equal(doneArgument.FailReasons, controller.FailReasons);
            Assert.Equal(DeploymentState.DeployFailed, controller.State);
            // C waited on B, so it never ran and ends Cancelled.
            Assert.Equal(DeploymentStageResult.Cancelled, c.DeploymentStageItf.StageResult);

            controller.UndoDeploy(true);

            Bounded.Wait(undone);
            // "+B" comes from the finally even though B failed, but only A, the one success, is
            // undone.
            Assert.Equal(new[] { "+A", "+B", "-A" }, journal);
            Assert.Equal(new[] { "Started", "Done", "UndoStarted", "Undone True" }, raised);
        }

        [Fact]
        public void Deploy_OfAnEmptyRecipe_IsDeployedAtOnce()
        {
            // With no stages the deployment succeeds at once and only Done is raised, with no
            // Started before it.
            controller.Deploy(new ListRecipe());

            Assert.True(WaitForDeployed());
            Bounded.Wait(done);
            Assert.True(doneArgument.Success);
            Assert.Empty(doneArgument.FailReasons);
            Assert.Equal(new[] { "Done" }, raised);
        }

        [Fact]
        public void CancelDeployRequest_CancelsTheStagesStillWaiting()
        {
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var a = Stage("A", DeploymentStageTarget.DeploymentThread);
            a.Work = _ =>
            {
                // A signals it has started and then blocks until released, so the cancel arrives
                // while A runs and B still waits.
                started.Set();
                release.Wait(Bounded.Timeout);
                return Result.OK();
            };
            var b = Stage("B", DeploymentStageTarget.MainThread, a);

            controller.Deploy(new ListRecipe(a, b));
            Bounded.Wait(started);
            controller.CancelDeployRequest();
            release.Set();

            Assert.False(WaitForDeployed());
            Bounded.Wait(done);
            // A cancel leaves no fail reasons, unlike a failing stage, yet WaitForDeployed still
            // reports false; A finishes and succeeds while B is cancelled.
            Assert.Empty(doneArgument.FailReasons);
            Assert.Equal(DeploymentStageResult.Succeeded, a.DeploymentStageItf.StageResult);
            Assert.Equal(DeploymentStageResult.Cancelled, b.DeploymentStageItf.StageResult);
            Assert.Equal(new[] { "+A" }, journal);
        }

        [Fact]
        public void RequestShutdown_FromAStage_UndoesTheDeploymentOnceItIsDone()
        {
            var a = Stage("A", DeploymentStageTarget.DeploymentThread);
            a.Work = stage =>
            {
                // Shutdown is requested during deployment, yet B still executes; the undo waits
                // until the deployment is done and then undoes B and A.
                stage.Shutdown(true);
                return Result.OK();
            };
            var b = Stage("B", DeploymentStageTarget.MainThread, a);

            controller.Deploy(new ListRecipe(a, b));

            Bounded.Wait(undone);
            Assert.Equal(new[] { "+A", "+B", "-B", "-A" }, journal);
            Assert.Equal(new[] { "Started", "Done", "UndoStarted", "Undone True" }, raised);
            // The deployment itself succeeded before it was undone.
            Assert.True(doneArgument.Success);
        }
    }
}
