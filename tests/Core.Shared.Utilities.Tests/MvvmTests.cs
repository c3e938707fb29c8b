/*
 * Exercises the MVVM helpers through a small test view model and a few standalone commands,
 * covering stored properties, async setters gated by pre and post tasks, invalidation, relay and
 * async relay commands, reflective property wrappers, browse sorting and collection edit scopes.
 * xUnit builds one instance of the test class per test and disposes it afterwards, so each test
 * gets a fresh DisposeStack. Objects placed on that stack live until the test ends; tests that
 * must watch disposal take effect build a stack of their own and dispose it themselves.
 * Notifications are captured by handlers that record into lists and are attached before the test
 * acts, so each list holds only the events raised after it was attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Translations;
using Core.Shared.Utilities.Browse;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.MediaService;
using Core.Shared.Utilities.Models;
using Core.Shared.Utilities.MVVM;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    public class MvvmTests : IDisposable
    {
        private readonly DisposeStack disposeStack;

        public MvvmTests()
        {
            Logging.Ensure();
            disposeStack = new DisposeStack();
        }

        public void Dispose() => disposeStack.Dispose();

        /// <summary>
        /// A view model as an application writes one: Name can be locked by pre and logs in post,
        /// Age has a default, Greeting is read-only, Save can run only with a name.
        /// </summary>
        private sealed class PersonViewModel : ViewModelBase
        {
            public PersonViewModel(IDisposeStack disposeStack) : base(disposeStack, DummyDispatcher.Instance)
            {
                // Commands are built in the constructor so they exist before anything reads them.
                // SaveCommand and LoadCommand get a canExecute that needs a name, while
                // CloseCommand gets none; the Refresh test depends on that difference.
                SaveCommand = CreateCommand(() => Saves++, () => Name != null);
                CloseCommand = CreateCommand(() => { });
                // The lambda returns a Task, so this picks the async overload; the async test
                // expects Loads to count only the Execute made after Name is set.
                LoadCommand = CreateCommand(() =>
                {
                    Loads++;
                    return Task.CompletedTask;
                }, () => Name != null);
            }

            /// <summary>
            /// Read by the pre delegate of Name, so setting it to true makes every later Name write
            /// a no-op.
            /// </summary>
            public bool Locked { get; set; }
            public int Saves { get; private set; }
            public int Loads { get; private set; }
            public List<string> Posts { get; } = new();

            public string Name
            {
                get => GetProperty<string>();
                // pre returns !Locked, and post logs "old>new=current". A first set from null logs
                // ">Ann=Ann" because null interpolates as an empty string.
                set => SetProperty(value, _ => !Locked, args => Posts.Add($"{args.oldValue}>{args.newValue}={Name}"));
            }

            public int Age
            {
                // 18 is what the getter returns before any set; the first test reads it as Age's
                // starting value.
                get => GetProperty(18);
                set => SetProperty(value);
            }

            /// <summary>
            /// The Refresh test shows Greeting is raised by InvalidateProperties only after it has
            /// been read at least once.
            /// </summary>
            public string Greeting => ReadOnlyProperty(() => $"Hi {Name}");

            public ICommandEx SaveCommand { get; }
            public ICommandEx CloseCommand { get; }
            public ICommandEx LoadCommand { get; }

            /// <summary>
            /// The property name is passed explicitly because the call comes from SetNameAsync and
            /// not from the Name property. The returned task yields the value stored at the end,
            /// and that value stays the old one when pre resolves to false.
            /// </summary>
            public Task<string> SetNameAsync(string name, Task<bool> pre, Task post) =>
                SetPropertyAsync(name, _ => pre, async args =>
                {
                    await post;
                    Posts.Add($"{args.oldValue}>{args.newValue}={Name}");
                }, nameof(Name));

            /// <summary>
            /// The test expects a Refresh to raise PropertyChanged for each read-only property read
            /// so far, then once with an empty name. CanExecuteChanged is raised only for commands
            /// that were given a canExecute.
            /// </summary>
            public void Refresh()
            {
                InvalidateProperties();
                InvalidateCommands();
                RaiseAllPropertiesChangedEvent();
            }
        }

        /// <summary>
        /// Returns a list that keeps filling after the method returns. A notification for all
        /// properties arrives with an empty PropertyName and is recorded as "".
        /// </summary>
        private static List<string> RecordChanges(INotifyPropertyChanged publisher)
        {
            var names = new List<string>();
            publisher.PropertyChanged += (_, e) => names.Add(e.PropertyName);
            return names;
        }

        /// <summary>
        /// The counter uses Interlocked because the async command can raise the event from the
        /// thread that finishes its task. The returned delegate reads the captured count each time
        /// it is called.
        /// </summary>
        private static Func<int> CountCanExecuteChanged(ICommand command)
        {
            var count = 0;
            command.CanExecuteChanged += (_, _) => Interlocked.Increment(ref count);
            return () => count;
        }

        [Fact]
        public void SetProperty_StoresPerNameRaisesOnceOnChangeAndLetsPreRefuse()
        {
            // Trace: the first "Ann" stores the value and raises Name. The second "Ann" is equal,
            // so nothing is raised and post does not run. Age = 30 raises Age. Once Locked is set,
            // "Bob" is refused by pre, with no event and no post.
            var person = new PersonViewModel(disposeStack);
            var changes = RecordChanges(person.NotifyPropertyChangedItf);

            Assert.Equal((null, 18), (person.Name, person.Age));
            person.Name = "Ann";
            person.Name = "Ann";
            person.Age = 30;
            person.Locked = true;
            person.Name = "Bob";

            Assert.Equal(("Ann", 30), (person.Name, person.Age));
            Assert.Equal(new[] { nameof(PersonViewModel.Name), nameof(PersonViewModel.Age) }, changes);
            // post runs once, after the store: it already reads the new value through the getter.
            Assert.Equal(new[] { ">Ann=Ann" }, person.Posts);
        }

        [Fact]
        public async Task SetPropertyAsync_AwaitsPreAndPostBeforeItRaises()
        {
            // The initializer's set adds a Posts entry, so Posts is cleared before the async set
            // is checked.
            var person = new PersonViewModel(disposeStack) { Name = "Ann" };
            person.Posts.Clear();
            var changes = RecordChanges(person.NotifyPropertyChangedItf);
            var pre = new TaskCompletionSource<bool>();
            var post = new TaskCompletionSource<bool>();

            // pre is still pending here, so nothing has been stored yet.
            var set = person.SetNameAsync("Bob", pre.Task, post.Task);
            Assert.Equal("Ann", person.Name);
            pre.SetResult(true);
            // The store happens in a continuation after pre, which may run on another thread, so
            // the test polls with a bound instead of asserting at once.
            Assert.True(SpinWait.SpinUntil(() => person.Name == "Bob", Bounded.Timeout));
            // The value is already stored, but no event is raised while post is still pending.
            Assert.Empty(changes);
            post.SetResult(true);

            await Bounded.Await(set);
            Assert.Equal("Bob", set.Result);
            Assert.Equal(new[] { nameof(PersonViewModel.Name) }, changes);
            Assert.Equal(new[] { "Ann>Bob=Bob" }, person.Posts);
            // pre resolves to false, so "Cy" is refused and the task gives back the current value.
            Assert.Equal("Bob", await person.SetNameAsync("Cy", Task.FromResult(false), Task.CompletedTask));
        }

        [Fact]
        public void Refresh_RaisesReadOnlyPropertiesReadSoFarAllPropertiesAndTrackedCommands()
        {
            var person = new PersonViewModel(disposeStack);
            var changes = RecordChanges(person.NotifyPropertyChangedItf);
            var saveChanged = CountCanExecuteChanged(person.SaveCommand);
            var closeChanged = CountCanExecuteChanged(person.CloseCommand);

            // Greeting has not been read yet, so only the empty-name notification is expected.
            person.Refresh();
            Assert.Equal(new[] { "" }, changes);
            Assert.Equal("Hi ", person.Greeting);
            person.Name = "Ann";
            Assert.Equal("Hi Ann", person.Greeting);
            changes.Clear();
            // Greeting has been read by now, so this Refresh raises it before the empty name.
            // SaveCommand counts one change per Refresh, which gives 2.
            person.Refresh();

            Assert.Equal(new[] { nameof(PersonViewModel.Greeting), "" }, changes);
            // Only commands created with a canExecute are invalidated.
            Assert.Equal((2, 0), (saveChanged(), closeChanged()));
        }

        [Fact]
        public void RelayCommand_FollowsThePredicateIsBusyWhileRunningAndDeadAfterDispose()
        {
            // A private stack is used so the test can dispose it midway and check the commands
            // afterwards.
            var stack = new DisposeStack();
            var person = new PersonViewModel(stack);
            ICommand save = person.SaveCommand;
            var changed = CountCanExecuteChanged(save);
            (bool isExecuting, bool canExecute) during = default;
            // probe is declared and set to null first so the lambda can refer to the command it is
            // handed to.
            ICommandEx probe = null;
            probe = new RelayCommand(stack, DummyDispatcher.Instance, () => during = (probe.IsExecuting, probe.CanExecute(null)));

            // Name is still null, so canExecute refuses this call and Saves stays 0.
            save.Execute(null);
            Assert.False(save.CanExecute(null));
            person.Name = "Ann";
            save.Execute(null);
            probe.Execute(null);
            Assert.True(probe.CanExecute(null));
            stack.Dispose();

            Assert.Equal(1, person.Saves);
            Assert.Equal(2, changed());
            // While its own action runs, probe reports that it is executing and refuses
            // CanExecute.
            Assert.Equal((true, false), during);
            Assert.False(probe.IsExecuting);
            Assert.False(probe.CanExecute(null));
            // After the stack is disposed, even CloseCommand, which has no predicate, refuses to
            // execute.
            Assert.False(person.CloseCommand.CanExecute(null));
        }

        [Fact]
        public void RelayCommandOfT_PassesTheParameterToBothDelegatesAndRefusesValueTypes()
        {
            var received = new List<string>();
            ICommand command = new RelayCommand<string>(disposeStack, DummyDispatcher.Instance, received.Add, p => p != "no");

            command.Execute("yes");
            // "no" fails the predicate, so Execute skips the action and only "yes" is recorded.
            command.Execute("no");

            Assert.Equal(new[] { "yes" }, received);
            Assert.False(command.CanExecute("no"));
            // The generic relay command is expected to throw on a value-type parameter as soon as
            // it is constructed.
            Assert.Throws<InvalidOperationException>(() => new RelayCommand<int>(disposeStack, DummyDispatcher.Instance, _ => { }));
        }

        [Fact]
        public async Task AsyncRelayCommand_IsBusyUntilItsTaskEndsAndIgnoresExecuteMeanwhile()
        {
            var gate = new TaskCompletionSource<bool>();
            var runs = new List<string>();
            ICommandEx command = new AsyncRelayCommand<string>(disposeStack, DummyDispatcher.Instance, async p =>
            {
                runs.Add(p);
                await gate.Task;
            });
            var changed = CountCanExecuteChanged(command);

            command.Execute("first");
            // The first run is still awaiting gate, so this second Execute is dropped and never
            // reaches runs.
            command.Execute("second");
            Assert.True(command.IsExecuting);
            Assert.False(command.CanExecute("third"));
            // Starting the run raised CanExecuteChanged once; finishing it raises the second
            // change counted below.
            Assert.Equal(1, changed());
            gate.SetResult(true);
            // IsExecuting clears on the thread that completes gate, so the test polls it inside a
            // bounded task.
            await Bounded.Await(Task.Run(async () => { while (command.IsExecuting) await Task.Delay(10); }));

            Assert.Equal(new[] { "first" }, runs);
            Assert.True(command.CanExecute("third"));
            Assert.Equal(2, changed());
            var person = new PersonViewModel(disposeStack);
            // Name is null, so the predicate blocks this load; only the load after "Ann" is
            // counted.
            person.LoadCommand.Execute(null);
            person.Name = "Ann";
            person.LoadCommand.Execute(null);
            Assert.Equal(1, person.Loads);
        }

        [Fact]
        public void WrapViewModelProperty_ReadsAndWritesByReflectionAndRaisesOnlyForItsProperty()
        {
            // The wrappers live on their own stack, so disposing it stops their notifications
            // while person stays alive on the test's stack.
            var stack = new DisposeStack();
            var person = new PersonViewModel(disposeStack);
            var name = person.NotifyPropertyChangedItf.WrapViewModelProperty<string>(stack, nameof(PersonViewModel.Name));
            // This wrapper reports the getter's result (Age * 2), so setting Age to 20 yields 40.
            var age = person.NotifyPropertyChangedItf.WrapViewModelProperty(stack, nameof(PersonViewModel.Age), () => person.Age * 2);
            var names = new List<string>();
            var ages = new List<int>();
            name.ValueChanged.Subscribe(names.Add);
            age.ValueChanged.Subscribe(ages.Add);

            name.Value = "Ann";
            person.Age = 20;
            person.Name = "Bob";
            stack.Dispose();
            // The wrappers are disposed, so "Cy" is not reported, yet name.Value still reads the
            // live property by reflection.
            person.Name = "Cy";

            Assert.Equal(new[] { "Ann", "Bob" }, names);
            Assert.Equal(new[] { 40 }, ages);
            Assert.Equal(("Cy", 40), (name.Value, age.Value));
            // A property name the type lacks, such as "Height", is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => person.NotifyPropertyChangedItf.WrapViewModelProperty<int>(disposeStack, "Height"));
        }

        [Fact]
        public void BrowseSorting_SameKeyFlipsNewKeyAscendsUnknownKeyIsRefused()
        {
            var sorting = new BrowseSortingViewModel(disposeStack, DummyDispatcher.Instance);
            var changes = RecordChanges(sorting.NotifyPropertyChangedItf);

            // SortOn on a new key returns true and sorts ascending; the same key again flips the
            // direction to descending.
            Assert.True(sorting.SortOn("Name"));
            Assert.Equal(ListSortDirection.Ascending, sorting.NameSortingDirection);
            sorting.SortOn("Name");
            Assert.Equal(ListSortDirection.Descending, sorting.NameSortingDirection);
            // The command takes the localized column header and maps it to the property key; the
            // new key starts ascending and clears the old key's direction.
            sorting.SortCommand.Execute(Strings.string_Size);
            Assert.Equal(("FileSize", false), (sorting.SortingKey, sorting.Descending));
            Assert.Null(sorting.NameSortingDirection);
            Assert.False(sorting.SortOn("Colour"));
            Assert.Equal(("FileSize", false), (sorting.SortingKey, sorting.Descending));
            // The three successful sort changes each raise one empty-name notification; the
            // refused "Colour" raises none.
            Assert.Equal(3, changes.FindAll(n => n == "").Count);

            Assert.Equal(new[] { "Name", "Extension", "DateModified", "FileSize", "HasAlert" }, sorting.AvailableSortingKeys);
            // An unknown header maps to "".
            Assert.Equal(new[] { "Name", "Extension", "DateModified", "FileSize", "HasAlert", "" }, Array.ConvertAll(
                new[] { Strings.string_Name, Strings.string_Extension, Strings.string_DateModified, Strings.string_Size, Strings.string_Alert, "Colour" },
                BrowseSortingViewModel.HeaderToPropertyName));
        }

        [Fact]
        public void BrowseSorting_DirectionPropertiesSetTheKeyAndNullClearsOnlyTheActiveOne()
        {
            var sorting = new BrowseSortingViewModel(disposeStack, DummyDispatcher.Instance);

            sorting.AlertSortingDirection = ListSortDirection.Descending;
            Assert.Equal(("HasAlert", true), (sorting.SortingKey, sorting.Descending));
            // Name is not the active key, so clearing it leaves HasAlert in place.
            sorting.NameSortingDirection = null;
            Assert.Equal("HasAlert", sorting.SortingKey);
            // Clearing the active key's direction leaves no key, stored as "".
            sorting.AlertSortingDirection = null;
            Assert.Equal("", sorting.SortingKey);
        }

        [Fact]
        public async Task Browser_AShowThatFailsBeforeItsDialogOpensLetsTheNextShowTryAgain()
        {
            var ui = new Dispatcher(disposeStack, "UI", "UI Dispatcher");
            var browser = new Browser(ui, new HeadlessDialogs(ui), new FileRepository(disposeStack, ui), new DummyPreviewProvider(), new BrowseConfiguration());
            var invalidPath = "logs" + Path.GetInvalidPathChars()[0];

            // The path holds an invalid character, so the show fails before any dialog opens. The
            // second call must fail with the same exception; that shows the first failure did not
            // leave the browser stuck.
            await Assert.ThrowsAnyAsync<ArgumentException>(() => browser.ShowAsync(invalidPath).Within());
            await Assert.ThrowsAnyAsync<ArgumentException>(() => browser.ShowAsync(invalidPath).Within());
        }

        [Fact]
        public void StartStopTimestamps_MeasureFromStartToStopAndRestartClearsTheStop()
        {
            var timestamps = new StartStopTimestamps();

            timestamps.Start();
            // The lower bound of 15 ms allows for timer granularity on a 20 ms sleep; the 5 s
            // upper bound allows for slow machines.
            Thread.Sleep(20);
            timestamps.Stop();
            var elapsed = timestamps.Elapsed;
            // Starting again is expected to reset StoppedAtInUTC to default.
            timestamps.Start();

            Assert.InRange(elapsed, TimeSpan.FromMilliseconds(15), TimeSpan.FromSeconds(5));
            Assert.Equal(default, timestamps.StoppedAtInUTC);
            Assert.InRange(timestamps.StartedAtInUTC, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(1));
        }

        /// <summary>
        /// A collection view that records the edit calls it gets.
        /// </summary>
        private sealed class RecordingView : IEditableCollectionView
        {
            /// <summary>
            /// Only EditItem, CommitEdit and CancelEdit record anything; the other members are
            /// inert stubs.
            /// </summary>
            public List<string> Calls { get; } = new();
            public NewItemPlaceholderPosition NewItemPlaceholderPosition { get; set; }
            public bool CanAddNew => false;
            public bool IsAddingNew => false;
            public object CurrentAddItem => null;
            public bool CanRemove => false;
            /// <summary>
            /// CanCancelEdit is true, yet the test expects a commit and no cancel, so disposing the
            /// scope does not cancel even when cancelling is possible.
            /// </summary>
            public bool CanCancelEdit => true;
            public bool IsEditingItem => false;
            public object CurrentEditItem => null;
            public object AddNew() => null;
            public void CommitNew() { }
            public void CancelNew() { }
            public void RemoveAt(int index) { }
            public void Remove(object item) { }
            public void EditItem(object item) => Calls.Add($"edit {item}");
            public void CommitEdit() => Calls.Add("commit");
            public void CancelEdit() => Calls.Add("cancel");
        }

        [Fact]
        public void EditItemSafe_EditsAtOnceAndCommitsOnDispose()
        {
            var view = new RecordingView();

            using (view.EditItemSafe("row"))
            {
                Assert.Equal(new[] { "edit row" }, view.Calls);
            }

            Assert.Equal(new[] { "edit row", "commit" }, view.Calls);
        }
    }
}
