/*
 * Subscribes to a view model's PropertyChanged at construction and unsubscribes when disposed, by
 * pushing a DisposableAction onto its own inner stack. Each matching event awaits the task with
 * the view model. The synchronous action overload is wrapped in a task that has already completed.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Dispose {
	public class DisposablePropertySubscription<TSender> : DisposableObjectBase where TSender : INotifyPropertyChanged {
		private TSender ViewModel { get; }

		private string PropertyName { get; }

		private Func<TSender, Task> Task { get; }

		public DisposablePropertySubscription(TSender viewModel, string propertyName, Action<TSender> action)
			: this(viewModel, propertyName, publisher => {
				action(publisher);
				return System.Threading.Tasks.Task.CompletedTask;
			}) {
		}

		/// <summary>
		/// This instance pushes itself onto no outer stack, so the caller must dispose it, or push
		/// it somewhere, for the handler to be removed.
		/// </summary>
		public DisposablePropertySubscription(TSender viewModel, string propertyName, Func<TSender, Task> task) {
			ViewModel = viewModel;
			PropertyName = propertyName;
			Task = task;
			DisposeStack.Push(new DisposableAction(
				() => viewModel.PropertyChanged += OnPropertyChanged,
				() => ViewModel.PropertyChanged -= OnPropertyChanged));
		}

		/// <summary>
		/// As an event handler it returns void, so the catch below swallows any exception from the
		/// task instead of letting it escape.
		/// </summary>
		private async void OnPropertyChanged(object sender, PropertyChangedEventArgs eventArgs) {
			// Events arriving after disposal are ignored.
			if (IsDisposed)
				return;
			// A null or empty event name (all properties changed) always runs the task, and an
			// empty PropertyName reacts to every event. Otherwise the name must equal PropertyName.
			if (PropertyName != string.Empty && !string.IsNullOrEmpty(eventArgs.PropertyName)) {
				if (eventArgs.PropertyName != PropertyName && !string.IsNullOrEmpty(eventArgs.PropertyName))
					return;
			}
			try {
				await Task(ViewModel);
			}
			catch (Exception) {
			}
		}
	}
}
