using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// Base of the view models: raises PropertyChanged for the property that a setter names.
/// </summary>
public class ObservableBase : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Without a name, the calling property's name is raised.
	/// </summary>
	protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
