using Core.Shared.Interfaces.Notifications;

namespace Core.Shared.Interfaces.Interactors
{
    /// <summary>
    /// Where the application's typed text arrives, for any view model to act on.
    /// </summary>
    public interface ITextInputSource
    {
        INotification<TextInput> ProcessTextInput { get; }
    }
}
