/*
 * Dialog view model for a single text prompt with an optional list of previously used values. The
 * main constructor copies the translated description, label and default value from an
 * InputUserMessageModel. When the model has a LastUsedValues collection, the constructor mirrors
 * it into row view models. Adding or deleting a row writes the whole list back into the model's
 * collection in list order. OK and Cancel only request closing through the base class.
 */
using System;
using System.Globalization;
using System.Linq;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Interfaces.UserMessageService.Models;
using Core.Shared.Utilities.Dialogs;
using Core.Shared.Utilities.MVVM;
using Core.Shared.Utilities.Process;

namespace Core.Shared.Utilities.UserMessages.Input
{
    public sealed class InputViewModel : DialogContext<InputViewModel>
    {
        #region Construction

        public ObservableCollectionEx<LastUsedViewModel> LastUsedValues { get; } = new ObservableCollectionEx<LastUsedViewModel>();

        // For designer
        public InputViewModel()
        {
            // Outside the designer this constructor returns at once, leaving every property false
            // or null and all commands null.
            if (!HostingEnvironment.RunningInDesigner())
            {
                return;
            }

            Description = "Description";
            InputLabel = "Label";
            InputValue = "Value";
            ShowLastUsed = true;
            CanChangeLastUsed = true;
            LastUsedValues.Add(new LastUsedViewModel { Description = "Item 1 1212 12 12 32 32 3232 323232 3 2 3232 32 3 23 23 23n n mdnfdnfnm bmn", CanDelete = true });
            LastUsedValues.Add(new LastUsedViewModel { Description = "Item 2", CanDelete = true });
        }

        public InputViewModel(IDisposeStack disposeStack, IDispatcher uiDispatcher, Core.Shared.Interfaces.Dialogs.IDialogs dialogs, InputUserMessageModel userMessageModel)
            : base(disposeStack, uiDispatcher, dialogs)
        {
            UserMessageModel = userMessageModel;
            Description = userMessageModel.Description.Translate(CultureInfo.CurrentCulture);
            InputLabel = userMessageModel.InputLabel.Translate(CultureInfo.CurrentCulture);
            InputValue = userMessageModel.InputDefaultValue.Translate(CultureInfo.CurrentCulture);
            // A null collection hides the list entirely; an empty one still shows it.
            ShowLastUsed = userMessageModel.LastUsedValues != null;

            if (ShowLastUsed && userMessageModel.LastUsedValues != null)
            {
                // A read-only collection gives rows that cannot be deleted and disables
                // AddCommand.
                CanChangeLastUsed = !userMessageModel.LastUsedValues.IsReadOnly;

                foreach (string value in userMessageModel.LastUsedValues)
                {
                    // Each row gets Delete as its callback, so its DeleteCommand removes it here
                    // and in the model.
                    LastUsedValues.Add(new LastUsedViewModel(DisposeStack, UIDispatcher, Delete) { Description = value, CanDelete = CanChangeLastUsed });
                }
            }

            AddCommand = CreateCommand(Add, () => CanChangeLastUsed);
            OKCommand = CreateCommand(() => RequestOK());
            CancelCommand = CreateCommand(() => RequestCancel());
        }

        #endregion

        #region Private

        private InputUserMessageModel UserMessageModel { get; }

        #endregion

        #region Public

        public string Description
        {
            get => GetProperty<string>();
            set => SetProperty(value);
        }

        public string InputLabel
        {
            get => GetProperty<string>();
            set => SetProperty(value);
        }

        public string InputValue
        {
            get => GetProperty<string>();
            set => SetProperty(value);
        }

        public bool ShowLastUsed
        {
            get => GetProperty<bool>();
            private set => SetProperty(value);
        }

        public bool CanChangeLastUsed
        {
            get => GetProperty<bool>();
            private set => SetProperty(value);
        }

        public LastUsedViewModel SelectedLastUsedValue
        {
            get => GetProperty<LastUsedViewModel>();
            // Picking a row copies its text into InputValue; clearing the selection leaves
            // InputValue unchanged.
            set => SetProperty(value, args =>
            {
                if (args.newValue != null)
                {
                    InputValue = args.newValue.Description;
                }
            });
        }

        public ICommandEx AddCommand { get; }

        public ICommandEx OKCommand { get; }

        public ICommandEx CancelCommand { get; }

        #endregion

        protected override void ShowOnOwnUIThread(Core.Shared.Interfaces.Dialogs.IDialogs dialogs)
        {
            // Showing this dialog on its own UI thread is not supported, so that path throws.
            throw new NotSupportedException();
        }

        private void ReplaceOriginalLastUsedValues()
        {
            // Clears and refills the model's collection so it holds exactly the list's
            // descriptions in their current order.
            UserMessageModel.LastUsedValues.Clear();

            foreach (LastUsedViewModel value in LastUsedValues)
            {
                UserMessageModel.LastUsedValues.Add(value.Description);
            }
        }

        private void Add()
        {
            // The duplicate check uses CompareIgnoreCase against every row, so with a row "Alpha"
            // an input of "alpha" adds nothing.
            if (!CanChangeLastUsed || LastUsedValues.Any(x => x.Description.CompareIgnoreCase(InputValue)))
            {
                return;
            }

            // New values go to the end of the list before the model is rewritten.
            LastUsedValues.Add(new LastUsedViewModel(DisposeStack, UIDispatcher, Delete) { Description = InputValue, CanDelete = CanChangeLastUsed });
            ReplaceOriginalLastUsedValues();
        }

        private void Delete(LastUsedViewModel lastUsedViewModel)
        {
            // Disposes the row before removing it from the list. The model entry is removed by its
            // text, and then the full rewrite keeps the model in the list's order.
            DisposeStack.DisposeItem(lastUsedViewModel);
            LastUsedValues.Remove(lastUsedViewModel);
            UserMessageModel.LastUsedValues.Remove(lastUsedViewModel.Description);
            ReplaceOriginalLastUsedValues();
        }
    }
}
