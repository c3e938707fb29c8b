namespace Core.Shared.Interfaces.Models
{
    /// <summary>
    /// An option the user can switch on or off.
    /// </summary>
    public class OptionModel
    {
        public string Description { get; set; }
        public bool Enabled { get; set; }
    }
}
