namespace Core.Shared.Interfaces.Interactors
{
    /// <summary>
    /// Text that the user typed; a receiver that acts on it sets Handled.
    /// </summary>
    public class TextInput
    {
        public string Text { get; set; }
        public bool Handled { get; set; }
    }
}
