/*
 * Creates new combo box items on demand and reports property changes.
 */
using System.ComponentModel;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	public interface IAdvancedEditableComboBoxItemFactory : INotifyPropertyChanged
	{
		object CreateItem();
	}
}
