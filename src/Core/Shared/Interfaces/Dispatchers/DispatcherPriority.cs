namespace Core.Shared.Interfaces.Dispatchers
{
    /// <summary>
    /// A dispatcher keeps one queue for each of High, Medium, Low and Lowest and serves them in
    /// that order; every other name is an alias of one of those four.
    /// </summary>
    public enum DispatcherPriority
    {
        High,
        Medium,
        Low,
        Lowest,

        Send = High,
        Normal = Medium,
        AboveLow = Medium,
        AfterRender = Low,
        AfterRenderingTextFormatting = Low,
        Background = Lowest
    }
}
