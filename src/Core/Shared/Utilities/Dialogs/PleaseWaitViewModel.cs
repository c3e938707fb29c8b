/*
 * View model for a progress dialog with a description, an indeterminate flag and a progress value.
 * Show returns a wait dialog that is already showing, or has the dialog service create one with
 * the given text and then sets whether it may be closed. Moving it to its own UI thread is not
 * supported.
 */
namespace Core.Shared.Utilities.Dialogs
{
	using Core.Shared.Interfaces.Dialogs;
	using Core.Shared.Interfaces.Dispatchers;
	using Core.Shared.Interfaces.Dispose;
	using Core.Shared.Utilities.Process;

	public sealed class PleaseWaitViewModel : DialogContext<PleaseWaitViewModel>
	{
		public string Description
		{
			get => GetProperty<string>();
			set => SetProperty(value);
		}

		public bool IsIndeterminate
		{
			get => GetProperty<bool>();
			set => SetProperty(value);
		}

		public int Progress
		{
			get => GetProperty<int>();
			set => SetProperty(value);
		}

		public PleaseWaitViewModel()
		{
			// Outside the designer this constructor does nothing; only in design mode does it fill
			// in sample text.
			if (!HostingEnvironment.RunningInDesigner())
			{
				return;
			}

			Description = "Loading lots of data";
		}

		public PleaseWaitViewModel(IDisposeStack disposeStack, IDispatcher uiDispatcher, IDialogs dialogs) : base(disposeStack, uiDispatcher, dialogs)
		{
		}

		public static IDialog Show(IDialogs dialogs, string description, bool isIndeterminate, bool blockClose)
		{
			// A wait dialog that is already showing is returned as it is. The new description,
			// indeterminate and blockClose arguments are not applied to it.
			var stateOK = dialogs.IsShowing<PleaseWaitViewModel>();
			if (stateOK.Succeeded)
			{
				return stateOK.Value;
			}

			var dialog = dialogs.Show<PleaseWaitViewModel>(createViewModel: ((IDisposeStack disposeStack, IDispatcher dispatcher) data) => new PleaseWaitViewModel(data.disposeStack, data.dispatcher, dialogs)
			{
				Description = description,
				IsIndeterminate = isIndeterminate
			});

			// BlockClose is set through the interface, and only on a newly created dialog.
			dialog.DialogContext.BlockClose = blockClose;
			return dialog;
		}

		protected override void ShowOnOwnUIThread(IDialogs dialogs)
		{
			throw new System.NotSupportedException();
		}
	}
}
