/*
 * Creates new combo-box items on request and raises property-change notifications.
 */
using System.ComponentModel;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
    public interface IAdvancedEditableComboBoxItemFactory : INotifyPropertyChanged
    {
        object CreateItem();
    }
}
