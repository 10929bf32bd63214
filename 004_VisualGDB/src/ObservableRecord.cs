/*
 * Adds change notification to GridItem; subclasses call OnPropertyChanged with a property name to
 * notify any subscribers.
 */
using System.ComponentModel;

public class ObservableRecord : GridItem, INotifyPropertyChanged
{
	public ObservableRecord(string id) : base(id)
	{ }

	public event PropertyChangedEventHandler PropertyChanged;

	protected virtual void OnPropertyChanged(string propName)
	{
		if (this.PropertyChanged != null)
			this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
	}
}
