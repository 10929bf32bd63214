using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// Base of the view models that live on a service node of the object tree (tool window models,
/// prompt editors, fallback documents): the node handling of LanguageServiceBase, with property
/// change notification for the screens that bind to them.
/// </summary>
public abstract class PromptViewModelBase : LanguageServiceBase, INotifyPropertyChanged
{
	protected PromptViewModelBase(ServiceContainer node)
		: base(node)
	{
	}

	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// Without a name, the calling property's name is raised.
	/// </summary>
	protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
