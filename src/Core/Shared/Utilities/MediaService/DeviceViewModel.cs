/*
 * Wraps one DeviceModel for binding and adds derived header, label and tooltip text plus a select
 * command. The designer constructor fills sample data only in design mode; otherwise it keeps the
 * shared empty model. The runtime constructor takes the model, a header style, a tooltip switch
 * and a callback that is invoked with this view model on select. Update passes the held model and
 * a new one to Mapper.UpdateWith, then refreshes the command and all bindings in place. Visible,
 * Selected and ShowProgress live in the base-class property store and default to false.
 */
using System;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Utilities.Browse;
using Core.Shared.Utilities.MVVM;
using Core.Shared.Utilities.Process;

namespace Core.Shared.Utilities.MediaService
{
    public sealed class DeviceViewModel : ViewModelBase
    {
        public DeviceModel Model { get; } = Empty<DeviceModel>.Instance;

        public DeviceViewModel()
        {
            // Outside the designer this returns early, leaving Model empty and SelectCommand
            // unset.
            if (!HostingEnvironment.RunningInDesigner())
            {
                return;
            }

            Model = new DeviceModel
            {
                Id = "C",
                Label = "Windows",
                RootPath = @"C:\",
                Type = DeviceType.HardDisk,
            };

            DeviceHeaderDetails = DeviceHeaderDetails.LabelAndRootPath;

            SelectCommand = new DummyCommand();
        }

        public DeviceViewModel(IDisposeStack disposeStack, IDispatcher uiDispatcher, DeviceModel model, DeviceHeaderDetails deviceHeaderDetails, bool showToolTip, Action<DeviceViewModel> selectMediaDevice) : base(disposeStack, uiDispatcher)
        {
            Model = model;

            DeviceHeaderDetails = deviceHeaderDetails;

            ShowToolTip = showToolTip;

            // The command is enabled only while media is present. Update re-raises
            // CanExecuteChanged so this check runs again after new data arrives.
            SelectCommand = CreateCommand(() => selectMediaDevice(this), () => MediaPresent);
        }

        private DeviceHeaderDetails DeviceHeaderDetails { get; }

        private bool ShowToolTip { get; }

        public string RootPath => Model.RootPath;

        public DeviceType Type => Model.Type;

        public string Label
        {
            get
            {
                // A null or empty volume label is shown as Constants.NoName.
                if (string.IsNullOrEmpty(Model.Label))
                {
                    return Constants.NoName;
                }

                return Model.Label;
            }
        }

        public string Header
        {
            get
            {
                // A label of "USB" with root "E:\" gives "USB", "E:\" or "USB (E:\)" depending on
                // the style. Any other enum value throws.
                switch (DeviceHeaderDetails)
                {
                    case DeviceHeaderDetails.Label:
                        return Label;
                    case DeviceHeaderDetails.RootPath:
                        return RootPath;
                    case DeviceHeaderDetails.LabelAndRootPath:
                        return Label + @" (" + Model.RootPath + @")";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public bool MediaPresent => Model.MediaPresent;

        public ulong SizeInBytes => Model.SizeInBytes;
        public ulong FreeSpaceInBytes => Model.FreeSpaceInBytes;

        public bool Visible
        {
            get => GetProperty(false);
            set => SetProperty(value);
        }

        public bool Selected
        {
            get => GetProperty(false);
            set => SetProperty(value);
        }

        public string ToolTip
        {
            get
            {
                // With tooltips off, this returns an empty string. Otherwise it appends the
                // formatted size and free space to Header.
                if (!ShowToolTip)
                {
                    return string.Empty;
                }

                return Header + @" Size: " + SizeFormatter.Format(SizeInBytes) + @" Free: " + SizeFormatter.Format(FreeSpaceInBytes);
            }
        }

        public bool ShowProgress
        {
            get => GetProperty(false);
            set => SetProperty(value);
        }

        public ICommandEx SelectCommand { get; }

        public void Update(DeviceModel device)
        {
            Mapper.UpdateWith(Model, device);

            // The command is refreshed first so its enabled state is current when the
            // property-change notifications go out.
            SelectCommand.RaiseCanExecuteChanged();
            RaiseAllPropertiesChangedEvent();
        }

        public override string ToString()
        {
            return Label;
        }
    }
}
