namespace Core.Shared.Interfaces.MVVM
{
    /// <summary>
    /// A named value that can be read and written.
    /// </summary>
    public interface IProperty<T>
    {
        string Name { get; }
        T Value { get; set; }
    }
}
