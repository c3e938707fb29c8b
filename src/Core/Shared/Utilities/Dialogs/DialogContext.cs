/*
 * Base view model for dialogs. It holds the dialog's id, its active and close-blocking flags, its
 * result and four request callbacks. Subclasses use these as protected properties, and the dialog
 * service reaches them through explicit IDialogContext members. The constructor wires two
 * commands: one closes the dialog of type TDialogContext and has the subclass reopen it on its own
 * UI thread, and the other flips TopMost while TopMostAllowed is set.
 */
namespace Core.Shared.Utilities.Dialogs
{
	using System;
	using Core.Shared.Interfaces.Dialogs;
	using Core.Shared.Interfaces.Dispatchers;
	using Core.Shared.Interfaces.Dispose;
	using Core.Shared.Interfaces.MVVM;
	using Core.Shared.Utilities.MVVM;

	public abstract class DialogContext<TDialogContext> : ViewModelBase, IDialogContext where TDialogContext : IDialogContext
	{
		protected IDialogs Dialogs { get; }

		protected string Id { get; }

		// ReSharper disable once MemberCanBePrivate.Global
		protected bool IsActive { get; private set; }

		protected bool BlockClose { get; set; }

		protected Action RequestCancel { get; set; }
		protected Action RequestReset { get; set; }
		protected Action RequestApply { get; set; }
		protected Action RequestOK { get; set; }

		/// <summary>
		/// True when the service's dispatcher differs from this context's dispatcher. The move
		/// command is enabled only while this is false.
		/// </summary>
		public bool RunningOnOwnUIThread => !Dialogs.UIDispatcher.Equals(UIDispatcher);

		public bool TopMost
		{
			get => GetProperty<bool>();
			set => SetProperty(value);
		}

		public bool TopMostAllowed
		{
			get => GetProperty<bool>();
			// Changing TopMostAllowed makes the toggle command re-evaluate its enabled state, so
			// the command follows the flag.
			set => SetProperty(value, null, args => ToggleTopMostCommand.RaiseCanExecuteChanged());
		}

		public DialogResult DialogResult { get; set; }

		public ICommandEx RunOnUIThreadCommand { get; }
		public ICommandEx ToggleTopMostCommand { get; }

		/// <summary>
		/// Leaves Dialogs, Id and both commands unset; only the other constructor fills them.
		/// </summary>
		protected DialogContext()
		{
		}

		protected DialogContext(IDisposeStack disposeStack, IDispatcher uiDispatcher, IDialogs dialogs)
			: base(disposeStack, uiDispatcher)
		{
			// A new GUID string for each instance; CloseDialog passes it to the service to name
			// this dialog.
			Id = Guid.NewGuid().ToString();

			Dialogs = dialogs;

			RunOnUIThreadCommand = CreateCommand(async () =>
			{
				// The current dialog is closed and awaited before the subclass shows it again on
				// its own UI thread.
				await Dialogs.CloseDialogAsync<TDialogContext>();
				ShowOnOwnUIThread(Dialogs);
			},
			() => !RunningOnOwnUIThread
			);

			ToggleTopMostCommand = CreateCommand(() =>
			{
				TopMost = !TopMost;
			}, () => TopMostAllowed);
		}

		#region Dialog

		protected abstract void ShowOnOwnUIThread(IDialogs dialogs);

		/// <summary>
		/// The result is stored before the service is asked to close, so it is already set when the
		/// close runs.
		/// </summary>
		protected void CloseDialog(DialogResult dialogResult)
		{
			DialogResult = dialogResult;
			Dialogs.CloseDialog(Id);
		}
		#endregion

		#region IDialogContext

		string IDialogContext.Id => Id;

		bool IDialogContext.RunningOnOwnUIThread => RunningOnOwnUIThread;

		bool IDialogContext.TopMost
		{
			get => TopMost;
			set => TopMost = value;
		}

		bool IDialogContext.TopMostAllowed
		{
			get => TopMostAllowed;
			set => TopMostAllowed = value;
		}

		bool IDialogContext.IsActive
		{
			get => IsActive;
			set => IsActive = value;
		}

		bool IDialogContext.BlockClose
		{
			get => BlockClose;
			set => BlockClose = value;
		}

		DialogResult IDialogContext.DialogResult
		{
			get => DialogResult;
			set => DialogResult = value;
		}

		Action IDialogContext.RequestCancel
		{
			get => RequestCancel;
			set => RequestCancel = value;
		}

		Action IDialogContext.RequestApply
		{
			get => RequestApply;
			set => RequestApply = value;
		}

		Action IDialogContext.RequestReset
		{
			get => RequestReset;
			set => RequestReset = value;
		}

		Action IDialogContext.RequestOK
		{
			get => RequestOK;
			set => RequestOK = value;
		}

		/// <summary>
		/// Returns this instance typed as the interface, which exposes the explicit members such as
		/// the IsActive setter.
		/// </summary>
		public IDialogContext DialogContextItf => this;
		#endregion
	}
}
