/// <summary>
/// A property-change-notifying item with a Tag, enable flag and Title, also serving as an
/// IEditStateRequest.
/// </summary>
public interface IObservableItem : System.ComponentModel.INotifyPropertyChanged, IEditStateRequest
{
    object Tag { get; }
    bool IsEnabled { get; set; }
    string Title { get; }
}
