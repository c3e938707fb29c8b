/*
 * Shared UI state that bindings observe through property-change notifications: zoom, rotation, DPI
 * scale, full screen, tooltip duration and whether the main window is blocked. Zoom is changed
 * through three commands built in the main constructor, and their enabled state is refreshed each
 * time ZoomFactor changes. The designer constructor gives inert DummyCommand instances instead.
 * MainWindowBlocked has a private setter and is fed by the handler given to the notification
 * passed in.
 */
using System.Windows;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Interfaces.UserMessageService.Models;
using Core.Shared.Utilities.MVVM;

namespace Core.Shared.Utilities.Global
{
    public class UISettings : NotifyPropertyChangedBase
    {
        public static double VerticalScrollBarWidth { get; } = SystemParameters.VerticalScrollBarWidth;

        public static double VerticalScrollBarWithAnnotationsWidth { get; } = SystemParameters.VerticalScrollBarWidth + 16;

        /// <summary>
        /// Two thirds of the system scroll bar width; for a 17-pixel width this yields about 11.33.
        /// </summary>
        public static double VerticalScrollBarRepeatAreaWidth { get; } = SystemParameters.VerticalScrollBarWidth / 3 * 2;

        public bool BlurBackgroundWhenDisabled
        {
            get => GetProperty<bool>();
            set => SetProperty(value);
        }

        public double RotateAngle
        {
            get => GetProperty<double>();
            set => SetProperty(value);
        }

        public double ZoomFactor
        {
            get => GetProperty(false, DefaultZoomFactor);
            // Changing the zoom re-evaluates the zoom commands, so Zoom In and Zoom Out disable at
            // the bounds. It also announces ZoomFactorForDisplay, which is computed and has no
            // setter of its own.
            set => SetProperty(value, _ =>
            {
                InvalidateCommands();
                RaisePropertyChangedEvent(nameof(ZoomFactorForDisplay));
            });
        }

        /// <summary>
        /// Percent with no decimals, for example 1.25 gives "125%".
        /// </summary>
        public string ZoomFactorForDisplay => $@"{ZoomFactor * 100:F0}%";

        public const double DefaultZoomFactor = 1;

        public const double MinimumZoomFactor = 0.6;

        public const double MaximumZoomFactor = 2;

        public const double ZoomFactorStepSize = 0.05;

        public (double absolute, double relative) DpiScaleFactor
        {
            get => GetProperty(false, DefaultDpiScaleFactor);
            set => SetProperty(value);
        }

        public (double absolute, double relative) DefaultDpiScaleFactor { get; } = (1, 1);

        public bool FullScreen
        {
            get => GetProperty<bool>();
            set => SetProperty(value);
        }

        public bool MainWindowBlocked
        {
            get => GetProperty<bool>();
            private set => SetProperty(value);
        }

        public int ToolTipShowDurationInMilliseconds
        {
            get => GetProperty(false, 5000);
            set => SetProperty(value);
        }

        public ICommandEx ZoomInCommand { get; }

        public ICommandEx ZoomOutCommand { get; }

        public ICommandEx ResetZoomCommand { get; }

        public UISettings()
        {
            // For Designer
            ZoomInCommand = new DummyCommand();
            ZoomOutCommand = new DummyCommand();
            ResetZoomCommand = new DummyCommand();
        }

        public UISettings(IDisposeStack disposeStack, IDispatcher uiDispatcher, INotification<bool> mainWindowBlocked)
            : base(disposeStack, uiDispatcher)
        {
            // A step of ZoomFactorStepSize is allowed only while the factor is strictly inside
            // MinimumZoomFactor..MaximumZoomFactor. A step taken from just inside a bound may
            // therefore land on that bound, after which that command disables.
            ZoomInCommand = CreateCommand(() => ZoomFactor += ZoomFactorStepSize, () => ZoomFactor < MaximumZoomFactor);
            ZoomOutCommand = CreateCommand(() => ZoomFactor -= ZoomFactorStepSize, () => ZoomFactor > MinimumZoomFactor);
            ResetZoomCommand = CreateCommand(() => ZoomFactor = 1);

            mainWindowBlocked.Associate(DisposeStack, blocked => MainWindowBlocked = blocked);
        }
    }
}
