using System.ComponentModel;

/// <summary>
/// A tree node whose shown properties report their changes.
/// </summary>
public interface IChangeNotifier : INotifyPropertyChanged
{
}
