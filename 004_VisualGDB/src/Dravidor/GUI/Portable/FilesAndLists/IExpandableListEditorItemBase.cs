using System.ComponentModel;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// An entry of the list editor (ExpandableListEditingModel); its templates switch to the edit
	/// layout while IsEditing is set.
	/// </summary>
	public interface IExpandableListEditorItemBase : INotifyPropertyChanged
	{
		bool IsEditing { get; set; }
	}
}
