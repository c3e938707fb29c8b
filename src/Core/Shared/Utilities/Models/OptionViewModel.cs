/*
 * Wraps an OptionModel for binding. The description is copied once, and each change to Enabled is
 * written back to the model.
 */
namespace Core.Shared.Utilities.Models
{
	using Core.Shared.Interfaces.Dispatchers;
	using Core.Shared.Interfaces.Dispose;
	using Core.Shared.Interfaces.Models;
	using Core.Shared.Utilities.MVVM;
	using Core.Shared.Utilities.Process;

	public sealed class OptionViewModel : ViewModelBase
	{
		private OptionModel OptionModel { get; }

		public string Description { get; }

		public bool Enabled
		{
			get => GetProperty<bool>();
			// The change callback copies args.Item2 into OptionModel.Enabled.
			set => SetProperty(value, null, args => OptionModel.Enabled = args.Item2);
		}

		/// <summary>
		/// Constructor for the designer; it sets nothing and leaves OptionModel and Description
		/// null.
		/// </summary>
		public OptionViewModel()
		{
			if (!HostingEnvironment.RunningInDesigner())
			{
				return;
			}
		}

		public OptionViewModel(IDisposeStack disposeStack, IDispatcher uiDispatcher, OptionModel optionModel) : base(disposeStack, uiDispatcher)
		{
			OptionModel = optionModel;
			Description = optionModel.Description;
			// Setting Enabled here also runs the write-back, which gives the model its own value
			// again.
			Enabled = optionModel.Enabled;
		}
	}
}
