/*
 * A leaf item that itself holds leaves and notifies property changes.
 */
using System.ComponentModel;

namespace CppProjectEngine.Interfaces
{
	public interface IScopeItem : ILeafItem, INotifyPropertyChanged
	{
		ILeafItem[] Leaves { get; }
	}
}
