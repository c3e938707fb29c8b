/*
 * Process-wide static slots for shared settings and services that other code assigns and reads.
 * Settings and UISettings start as Empty<...>.Instance placeholders, while the other slots stay
 * null until set.
 */
using Core.Shared.Interfaces.Interactors;
using Core.Shared.Interfaces.Snapshot;
using Core.Shared.Interfaces.UserMessageService;

namespace Core.Shared.Utilities.Global
{
    public static class GlobalShortcut
    {
        public static Settings Settings { get; set; } = Empty<Settings>.Instance;

        public static IKeyEventsSource KeyEvents { get; set; }

        public static ITextInputSource TextInput { get; set; }

        public static UISettings UISettings { get; set; } = Empty<UISettings>.Instance;

        public static IUserMessages LocalUserMessages { get; set; }

        public static IScreenshot Screenshot { get; set; }

    }
}
