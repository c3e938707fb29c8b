using System.Windows.Input;

namespace Core.Shared.Interfaces.Models
{
    /// <summary>
    /// An extra button that a caller adds to a dialog: its text, tool tip and command.
    /// </summary>
    public class CustomButtonModel
    {
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public ICommand Command { get; set; }
    }
}
