namespace Core.Shared.Interfaces.MVVM
{
    /// <summary>
    /// The scroll state of a list: offset, visible size and total size, and the first and last
    /// visible items.
    /// </summary>
    public interface IScrollingPreviewData
    {
        double Offset { get; set; }
        double Viewport { get; set; }
        double Extent { get; set; }
        object FirstItem { get; set; }
        object LastItem { get; set; }
    }
}
