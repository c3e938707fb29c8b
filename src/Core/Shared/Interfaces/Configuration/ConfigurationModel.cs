namespace Core.Shared.Interfaces.Configuration
{
    /// <summary>
    /// Base of an application's configuration; ConfigurationJsonSerializer loads and saves it.
    /// </summary>
    public class ConfigurationModel
    {
        /// <summary>
        /// Called once a configuration has been read from fullFileName.
        /// </summary>
        public virtual void OnLoaded(string fullFileName)
        {
        }
    }
}
