using System;

namespace Core.Shared.Interfaces.Dialogs
{
    /// <summary>
    /// The view model of a dialog as the dialog service sees it. The service sets the Request
    /// actions, which the view model calls to ask for OK, Cancel, Apply or Reset, and IsActive.
    /// BlockClose keeps the user from closing the dialog.
    /// </summary>
    public interface IDialogContext
    {
        string Id { get; }
        bool RunningOnOwnUIThread { get; }
        bool TopMost { get; set; }
        bool TopMostAllowed { get; set; }
        bool IsActive { get; set; }
        bool BlockClose { get; set; }
        DialogResult DialogResult { get; set; }

        Action RequestCancel { get; set; }
        Action RequestApply { get; set; }
        Action RequestReset { get; set; }
        Action RequestOK { get; set; }
    }
}
