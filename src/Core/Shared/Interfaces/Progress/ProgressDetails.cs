namespace Core.Shared.Interfaces.Progress
{
    /// <summary>
    /// A progress report, 0 to 100 percent.
    /// </summary>
    public class ProgressDetails
    {
        public double Percentage { get; }

        public ProgressDetails(double percentage)
        {
            Percentage = percentage;
        }
    }
}
