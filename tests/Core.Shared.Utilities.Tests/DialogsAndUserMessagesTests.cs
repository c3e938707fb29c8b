/*
 * Tests the user message service, the dialogs built on it and the resource translation they use,
 * with a headless dialog service whose dialogs close on a UI dispatcher thread. The service
 * announces every post and answer on its notifications dispatcher. PresentUserMessages turns each
 * announcement into a message box or an input dialog, and gives the dialog's answer back to the
 * service once the dialog's task completes. Tests wait for the notifications dispatcher to go idle
 * before they look at dialogs or recorded notifications, and bound every await on a dialog or
 * message task with Bounded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Core.Shared.Interfaces.Dialogs;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Interfaces.UserMessageService;
using Core.Shared.Interfaces.UserMessageService.Models;
using Core.Shared.Utilities.Dialogs;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Global;
using Core.Shared.Utilities.Notifications;
using Core.Shared.Utilities.UserMessages.Input;
using Core.Shared.Utilities.UserMessages.MessageBox;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// A headless dialog service as an application hands one in: Show builds the view model at
    /// once with the dialog's own dispose stack and the service's dispatcher. OK and Cancel
    /// requests are reported and, unless the dialog blocks closing, close it with that result.
    /// </summary>
    internal sealed class HeadlessDialogs(IDispatcher uiDispatcher) : IDialogs
    {
        /// <summary>
        /// Open dialogs in the order shown. Show can run on the notifications thread or the test
        /// thread and removal runs on the UI thread, so every access takes the lock.
        /// </summary>
        private List<HeadlessDialog> Showing { get; } = new();

        public IDispatcher UIDispatcher => uiDispatcher;

        public IDialog Show<TDialogContext>(Func<(IDisposeStack disposeStack, IDispatcher dispatcher), TDialogContext> createViewModel, string parentId = null)
            where TDialogContext : IDialogContext
        {
            // The view model gets the dialog's own stack, so closing the dialog disposes what was
            // registered on it.
            var dialog = new HeadlessDialog(this);
            var context = createViewModel((dialog.DisposeStack, uiDispatcher));
            dialog.DialogContext = context;
            // OK and Cancel requests from the view model go through Request, which raises the
            // matching notification before it may close.
            context.RequestOK = () => dialog.Request(dialog.OKRequested, DialogResult.Ok);
            context.RequestCancel = () => dialog.Request(dialog.CancelRequested, DialogResult.Cancel);
            lock (Showing) Showing.Add(dialog);
            return dialog;
        }

        public Result<IDialog> IsShowing<TDialogContext>() where TDialogContext : IDialogContext
        {
            lock (Showing)
            {
                // The first open dialog of that view model type, so with two of the same type the
                // earlier one is returned, as the TopMost test checks.
                var dialog = Showing.FirstOrDefault(d => d.DialogContext is TDialogContext);
                return dialog == null ? Result.Failed($"No {typeof(TDialogContext).Name} is showing") : Result.OK<IDialog>(dialog);
            }
        }

        public void CloseDialog(string id)
        {
            HeadlessDialog dialog;
            // Looks the dialog up by its view model's Id; an unknown id closes nothing.
            lock (Showing) dialog = Showing.FirstOrDefault(d => d.DialogContext.Id == id);
            dialog?.Close();
        }

        private sealed class HeadlessDialog(HeadlessDialogs dialogs) : IDialog, IDialogNotifications
        {
            /// <summary>
            /// Continuations run asynchronously, so code awaiting Task does not resume inside
            /// CloseOnUIThread on the UI thread.
            /// </summary>
            private TaskCompletionSource<bool> Closing { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
            private DisposeStack Stack { get; } = new();

            public Notification<IDialog> OKRequested { get; } = new("OKRequested");
            public Notification<IDialog> CancelRequested { get; } = new("CancelRequested");
            private Notification<IDialog> Closed { get; } = new("Closed");

            public IDialogContext DialogContext { get; set; }
            public IDialogNotifications Notifications => this;
            public IDisposeStack DisposeStack => Stack;
            public Task Task => Closing.Task;

            public TDialogContext GetDialogContext<TDialogContext>() where TDialogContext : IDialogContext => (TDialogContext)DialogContext;

            public void Hide() { }

            public void Request(Notification<IDialog> requested, DialogResult result)
            {
                // The result is set before Close, so it is already in place when Task completes.
                requested.RaiseNotificationItf.Raise(this, () => false);
                if (!DialogContext.BlockClose)
                {
                    DialogContext.DialogResult = result;
                    Close();
                }
            }

            /// <summary>
            /// The dialog closes on the UI thread, as a window does.
            /// </summary>
            public void Close() => dialogs.UIDispatcher.Post(CloseOnUIThread);

            private void CloseOnUIThread()
            {
                lock (dialogs.Showing)
                {
                    // Only the first close goes on: a second Close finds the dialog already
                    // removed, so Closed, the dispose and SetResult happen once.
                    if (!dialogs.Showing.Remove(this)) return;
                }
                // Closed is raised and the stack disposed before the task completes, so anything
                // continuing on Task sees the dialog fully closed.
                Closed.RaiseNotificationItf.Raise(this, () => false);
                Stack.Dispose();
                Closing.SetResult(true);
            }

            INotification<IDialog> IDialogNotifications.CancelRequested => CancelRequested;
            INotification<IDialog> IDialogNotifications.OKRequested => OKRequested;
            INotification<IDialog> IDialogNotifications.Closed => Closed;
        }
    }

    public class DialogsAndUserMessagesTests : IDisposable
    {
        private readonly DisposeStack disposeStack;
        private readonly IDispatcher notifications;
        private readonly IUserMessages userMessages;
        private readonly HeadlessDialogs dialogs;

        public DialogsAndUserMessagesTests()
        {
            Logging.Ensure();
            disposeStack = new DisposeStack();
            // Notifications of the service are raised on this dispatcher; tests compare its
            // ThreadId with the threads they recorded.
            notifications = new Dispatcher(disposeStack, "Notifications", "User Message Notifications");
            userMessages = new Core.Shared.Utilities.UserMessages.UserMessages(disposeStack, notifications);
            // A separate UI dispatcher lets a test suspend dialog closing without stopping
            // notifications.
            dialogs = new HeadlessDialogs(new Dispatcher(disposeStack, "UI", "UI Dispatcher"));
        }

        public void Dispose() => disposeStack.Dispose();

        /// <summary>
        /// Blocks until the notifications dispatcher has run all it was posted, within the timeout.
        /// </summary>
        private void WaitForNotifications() => Bounded.Run(notifications.WaitForIdle);

        /// <summary>
        /// Reads Result only after the bounded await, so a task that never completes fails the test
        /// instead of blocking it.
        /// </summary>
        private static async Task<T> Within<T>(Task<T> task)
        {
            await Bounded.Await(task);
            return task.Result;
        }

        /// <summary>
        /// Presents posted messages as an application does: a message box for plain and
        /// confirmable messages, an input dialog for input requests. When the dialog closes, the
        /// answer given in it goes back to the service.
        /// </summary>
        private void PresentUserMessages()
        {
            userMessages.Notifications.UserMessageAdded.Associate(disposeStack, model =>
            {
                switch (model)
                {
                    case InputUserMessageModel input:
                        var inputDialog = dialogs.Show(args => new InputViewModel(args.disposeStack, args.dispatcher, dialogs, input));
                        var inputViewModel = inputDialog.GetDialogContext<InputViewModel>();
                        // When the dialog closes, an Ok result and the value typed decide the
                        // answer given back to the service; the continuation reads them after the
                        // dialog task completes.
                        inputDialog.Task.ContinueWith(_ => userMessages.ProvideInput(input, inputViewModel.DialogContextItf.DialogResult == DialogResult.Ok, inputViewModel.InputValue));
                        break;
                    // Progress messages get no dialog.
                    case ProgressUserMessageModel:
                        break;
                    default:
                        var box = dialogs.Show(args => new MessageBoxViewModel(args.disposeStack, args.dispatcher, dialogs, model));
                        var boxViewModel = box.GetDialogContext<MessageBoxViewModel>();
                        // Only a confirmable message is answered back, with the result the box
                        // holds when it closes; a plain message is only shown.
                        if (model is ConfirmableUserMessageModel)
                        {
                            box.Task.ContinueWith(_ => userMessages.ConfirmUserMessage(model, boxViewModel.Result));
                        }
                        break;
                }
            });
        }

        private TDialogContext Showing<TDialogContext>() where TDialogContext : IDialogContext
        {
            // Dialogs are shown inside the notification handler, so the dispatcher must be idle
            // before the dialog can be found.
            WaitForNotifications();
            var showing = dialogs.IsShowing<TDialogContext>();
            Assert.True(showing.Succeeded, showing.Message);
            return showing.Value.GetDialogContext<TDialogContext>();
        }

        /// <summary>
        /// Records every notification of the service with the thread it was raised on.
        /// </summary>
        private List<(string Name, UserMessageModel Model, int Thread)> RecordNotifications()
        {
            var raised = new List<(string, UserMessageModel, int)>();
            void Add(string name, UserMessageModel model)
            {
                // The lock guards the list against adds from the notifications thread while the
                // test thread reads it.
                lock (raised) raised.Add((name, model, Thread.CurrentThread.ManagedThreadId));
            }
            var n = userMessages.Notifications;
            n.UserMessageAdded.Associate(disposeStack, m => Add("Added", m));
            // Item1 is the confirmed message and Item2 the result.
            n.UserMessageConfirmed.Associate(disposeStack, args => Add($"Confirmed {args.Item2}", args.Item1));
            n.ProgressUpdated.Associate(disposeStack, m => Add($"Updated {m.Progress}", m));
            n.ProgressCompleted.Associate(disposeStack, m => Add($"Completed {m.IsCompleted}", m));
            n.CancelProgressRequested.Associate(disposeStack, m => Add("CancelRequested", m));
            n.InputProvided.Associate(disposeStack, m => Add($"Input {m.Confirmed} {m.InputValue}", m));
            return raised;
        }

        [Fact]
        public async Task UserMessages_EachPostGetsAnIdAndTimeAndIsAnnouncedOnTheNotificationsDispatcher()
        {
            var raised = RecordNotifications();
            // A second of slack on each side of the timestamps.
            var before = DateTime.UtcNow.AddSeconds(-1);

            var plain = userMessages.PostUserMessage(UserMessageType.Warning, "Tests", "", "Me", "string_Warning", null);
            var question = userMessages.PostConfirmableUserMessage(UserMessageType.YesNo, "Tests", "ctx", "Me", "string_Question", "string_Question_DeleteFolder", ["/tmp/a"]);
            var progress = userMessages.PostProgress("Tests", "", "Me", "file.zip", "string_Extracting", false, true);
            var input = userMessages.RequestInput("Tests", "", "Me", "string_AddFolder", "string_Label_Name", "new", null);
            WaitForNotifications();

            UserMessageModel[] posted = [plain, question, progress, input];
            Assert.Equal(posted, raised.Select(r => r.Model));
            // All four Added notifications were raised on the notifications dispatcher's thread.
            Assert.All(raised, r => Assert.Equal(("Added", notifications.ThreadId), (r.Name, r.Thread)));
            // Every id parses as a Guid and all four differ.
            Assert.Equal(4, posted.Select(m => m.Id).Distinct().Count(id => Guid.TryParse(id, out _)));
            Assert.All(posted, m => Assert.InRange(m.TimestampInUTC, before, DateTime.UtcNow.AddSeconds(1)));
            Assert.Equal(new[] { UserMessageType.Warning, UserMessageType.YesNo, UserMessageType.Progress, UserMessageType.Input }, posted.Select(m => m.Type).ToArray());
            Assert.Equal(("Tests", "ctx", "Me", "string_Question", "string_Question_DeleteFolder"),
                (question.Source, question.Context, question.Target, question.Description, question.Message));
            // The plain message keeps history and the confirmable one does not; the progress was
            // posted with indeterminate false and cancelable true, and these show on the model.
            Assert.Equal((true, false, false), (plain.IsHistoryEnabled, question.IsHistoryEnabled, progress.IsIndeterminate));
            Assert.True(progress.IsCancelable);

            raised.Clear();
            userMessages.ConfirmUserMessage(question, UserMessageConfirmedResult.Yes);
            // A second confirmation changes nothing: only "Confirmed Yes" is recorded and the
            // result stays Yes.
            userMessages.ConfirmUserMessage(question, UserMessageConfirmedResult.No);
            userMessages.UpdateProgress(progress, 40);
            userMessages.CancelProgress(progress);
            userMessages.CompleteProgress(progress);
            // After CompleteProgress a further update raises nothing, so no "Updated 90" appears.
            userMessages.UpdateProgress(progress, 90);
            userMessages.ProvideInput(input, true, "docs");
            WaitForNotifications();
            // The first answer completes the input's task with "docs".
            var answer = await Within(input.Task);
            Assert.Equal((true, "docs"), (answer.Confirmed, answer.InputValue));
            // The input stays posted: a later answer completes it again.
            userMessages.ProvideInput(input, false, "other");
            WaitForNotifications();

            Assert.True((await Within(question.Task)).IsConfirmed);
            Assert.Equal(UserMessageConfirmedResult.Yes, question.Result);
            Assert.Equal((false, "other"), (input.Confirmed, input.InputValue));
            Assert.Equal(new[] { "Confirmed Yes", "Updated 40", "CancelRequested", "Completed True", "Input True docs", "Input False other" }, raised.Select(r => r.Name));
            Assert.All(raised, r => Assert.Equal(notifications.ThreadId, r.Thread));
        }

        [Fact]
        public void Translate_TurnsResourceIdsAndIdArgumentsIntoTextAndLeavesOtherTextAsItIs()
        {
            var culture = CultureInfo.CurrentCulture;

            // A null culture is accepted, and an argument that is itself a resource id is
            // translated before it is put into the message.
            Assert.Equal("Do you want to delete the folder 'Add folder'?", "string_Question_DeleteFolder".Translate(null, "string_AddFolder"));
            Assert.Equal("Cannot create preview: /tmp/x", "string_CannotCreatePreview".Translate(culture, "/tmp/x"));
            // Text that is not a resource id comes back unchanged, even with a null argument list
            // and a placeholder in it.
            Assert.Equal("Copy {0} as is", "Copy {0} as is".Translate(culture, null));
            Assert.Equal("", "".Translate(culture));
        }

        [Fact]
        public void Settings_UserMessagesPosterMustBeSetBeforeItIsRead()
        {
            var settings = new Settings();

            // Reading the poster before it has been set throws.
            Assert.Throws<InvalidOperationException>(() => settings.UserMessagesPoster);
            settings.UserMessagesPoster = "Tests";

            Assert.Equal("Tests", settings.UserMessagesPoster);
        }

        /// <summary>
        /// A dialog of the application's own, closed by its own id.
        /// </summary>
        private sealed class ConfirmViewModel(IDisposeStack disposeStack, IDispatcher uiDispatcher, IDialogs dialogs)
            : DialogContext<ConfirmViewModel>(disposeStack, uiDispatcher, dialogs)
        {
            /// <summary>
            /// Closes by this view model's own id, so only the second dialog closes and the first
            /// stays open.
            /// </summary>
            public void Confirm() => CloseDialog(DialogResult.Ok);

            protected override void ShowOnOwnUIThread(IDialogs dialogs) => throw new NotSupportedException();
        }

        [Fact]
        public async Task DialogContext_TogglesTopMostWhenAllowedAndClosesOnlyItsOwnDialog()
        {
            var first = dialogs.Show(args => new ConfirmViewModel(args.disposeStack, args.dispatcher, dialogs));
            var second = dialogs.Show(args => new ConfirmViewModel(args.disposeStack, args.dispatcher, dialogs));
            var context = second.GetDialogContext<ConfirmViewModel>();
            ICommand toggle = context.ToggleTopMostCommand;
            var toggleChanged = 0;
            // Counts CanExecuteChanged; setting TopMostAllowed must raise it exactly once.
            toggle.CanExecuteChanged += (_, _) => toggleChanged++;

            // Toggling is not possible until TopMostAllowed is set.
            Assert.False(toggle.CanExecute(null));
            context.TopMostAllowed = true;
            Assert.Equal(1, toggleChanged);
            toggle.Execute(null);
            Assert.True(context.TopMost);
            // A second toggle returns TopMost to false, read here through the interface.
            toggle.Execute(null);
            Assert.False(context.DialogContextItf.TopMost);
            context.Confirm();
            await Bounded.Await(second.Task);

            Assert.Equal(DialogResult.Ok, context.DialogResult);
            Assert.False(first.Task.IsCompleted);
            Assert.Same(first, dialogs.IsShowing<ConfirmViewModel>().Value);
            // Built on the UI dispatcher, the context is not on its own UI thread; built on
            // DummyDispatcher.Instance, it is.
            Assert.False(context.RunningOnOwnUIThread);
            Assert.True(new ConfirmViewModel(disposeStack, DummyDispatcher.Instance, dialogs).RunningOnOwnUIThread);
        }

        [Fact]
        public async Task PleaseWait_ShowReturnsTheDialogAlreadyShowingAndCloseDialogAsyncWaitsForTheClose()
        {
            var shown = PleaseWaitViewModel.Show(dialogs, "Extracting", isIndeterminate: true, blockClose: true);
            // A second Show while one is showing returns the first dialog, and the first dialog's
            // description and flags stay.
            var again = PleaseWaitViewModel.Show(dialogs, "Copying", isIndeterminate: false, blockClose: false);
            var context = shown.GetDialogContext<PleaseWaitViewModel>();

            Assert.Same(shown, again);
            Assert.Equal(("Extracting", true, true), (context.Description, context.IsIndeterminate, shown.DialogContext.BlockClose));
            // With the UI dispatcher suspended, the posted close cannot run, so the task from
            // CloseDialogAsync stays incomplete until Resume; the dialog blocks close requests,
            // yet CloseDialogAsync still closes it.
            Bounded.Run(dialogs.UIDispatcher.Suspend);
            var closing = dialogs.CloseDialogAsync<PleaseWaitViewModel>();
            Assert.False(closing.IsCompleted);
            Bounded.Run(dialogs.UIDispatcher.Resume);
            await Bounded.Await(closing);

            Assert.True(shown.Task.IsCompleted);
            Assert.False(dialogs.IsShowing<PleaseWaitViewModel>().Succeeded);
            // With no such dialog showing, CloseDialogAsync returns a task that is already
            // completed.
            Assert.True(dialogs.CloseDialogAsync<PleaseWaitViewModel>().IsCompleted);
        }

        [Fact]
        public async Task MessageBox_ShowsTheTranslatedQuestionAndItsResultAnswersTheMessage()
        {
            PresentUserMessages();

            // The argument "string_NewFolder" is itself translated, which puts "New folder" into
            // the message.
            var question = userMessages.PostConfirmableUserMessage(UserMessageType.YesNo, "Tests", "", "Me", "string_Question", "string_Question_DeleteFolder", ["string_NewFolder"]);
            var box = Showing<MessageBoxViewModel>();
            Assert.Equal(("Question", "Do you want to delete the folder 'New folder'?", UserMessageType.YesNo), (box.Description, box.Message, box.Type));
            // The result is set before closing, since the continuation in PresentUserMessages
            // reads it once the dialog's task completes.
            box.Result = UserMessageConfirmedResult.Yes;
            dialogs.IsShowing<MessageBoxViewModel>().Value.Close();
            Assert.True((await Within(question.Task)).IsConfirmed);

            userMessages.PostUserMessage(UserMessageType.Error, "Tests", "", "Me", "string_CannotCreatePreview", ["a.png"]);
            var plain = Showing<MessageBoxViewModel>();
            // A plain message posted with an empty description shows an empty description.
            Assert.Equal(("", "Cannot create preview: a.png", UserMessageType.Error), (plain.Description, plain.Message, plain.Type));
        }

        [Fact]
        public async Task InputDialog_FillsInAPickedValueAndOkAnswersTheRequest()
        {
            PresentUserMessages();
            var lastUsed = new List<string> { "docs", "music" };

            var request = userMessages.RequestInput("Tests", "", "Me", "string_AddFolder", "string_Label_Name", "string_NewFolder", lastUsed);
            var input = Showing<InputViewModel>();
            Assert.Equal(("Add folder", "Name:", "New folder"), (input.Description, input.InputLabel, input.InputValue));
            Assert.Equal(new[] { "docs", "music" }, input.LastUsedValues.Select(v => v.Description));
            Assert.True(input.ShowLastUsed && input.CanChangeLastUsed);

            // Picking a last-used value copies it into InputValue; clearing the pick keeps the
            // value.
            input.SelectedLastUsedValue = input.LastUsedValues[1];
            Assert.Equal("music", input.InputValue);
            input.SelectedLastUsedValue = null;
            Assert.Equal("music", input.InputValue);
            input.InputValue = "Pictures";
            input.AddCommand.Execute(null);
            input.InputValue = "DOCS";
            // "DOCS" adds no further entry beside "docs", so the list has three entries until the
            // first one is deleted.
            input.AddCommand.Execute(null);
            input.LastUsedValues[0].DeleteCommand.Execute(null);
            Assert.Equal(new[] { "music", "Pictures" }, input.LastUsedValues.Select(v => v.Description));
            // The edits reach the caller's own list, not a copy.
            Assert.Equal(new[] { "music", "Pictures" }, lastUsed);

            input.InputValue = "Projects";
            // OK closes with Ok, and the value typed last becomes the answer.
            input.OKCommand.Execute(null);
            var answer = await Within(request.Task);
            Assert.Equal((true, "Projects"), (answer.Confirmed, answer.InputValue));
        }

        [Fact]
        public async Task InputDialog_CancelAnswersUnconfirmedAndAReadOnlyListCannotChange()
        {
            PresentUserMessages();

            var request = userMessages.RequestInput("Tests", "", "Me", "Which?", "Label", "x", new List<string> { "a" }.AsReadOnly());
            var input = Showing<InputViewModel>();
            // A read-only list turns off adding and deleting of last-used values.
            Assert.False(input.CanChangeLastUsed);
            Assert.False(input.AddCommand.CanExecute(null));
            Assert.False(input.LastUsedValues[0].DeleteCommand.CanExecute(null));
            input.CancelCommand.Execute(null);
            var answer = await Within(request.Task);

            Assert.False(answer.Confirmed);
            Assert.Equal(DialogResult.Cancel, input.DialogContextItf.DialogResult);
            // The cancelled dialog has already closed, so Showing finds the new one; with no
            // last-used list it does not show one.
            userMessages.RequestInput("Tests", "", "Me", "Which?", "Label", "x", null);
            Assert.False(Showing<InputViewModel>().ShowLastUsed);
        }
    }
}
