namespace Core.Shared.Interfaces.Dialogs
{
    /// <summary>
    /// How a dialog was answered; None until it is.
    /// </summary>
    public enum DialogResult
    {
        None,
        Ok,
        Cancel
    }
}
