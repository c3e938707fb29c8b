namespace Core.Shared.Interfaces.MVVM
{
    /// <summary>
    /// Lets others raise PropertyChanged on an object; an empty name means all properties.
    /// </summary>
    public interface IRaiseNotifyPropertyChanged
    {
        void RaisePropertyChangedEvent(string propertyName);
        void RaiseAllPropertiesChangedEvent();
    }
}
