/*
 * Picks the data template for remote host entries. Variable-based settings get their own template
 * only inside a ComboBoxItem, which means in the drop-down list. The combo box's selected-item
 * view and all other items use NormalItemTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.WPF;
using static RemoteHostSelector.ControllerImpl;

namespace VisualGDB.Common_GUI.WPF
{
    public class RemoteHostItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NormalItemTemplate { get; set; }
        public DataTemplate VariableBasedItemTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (WPFTools.FindVisualParent<ComboBoxItem>(container) != null && item is SettingsWrapper.VariableBased)
                return VariableBasedItemTemplate;

            return NormalItemTemplate;
        }
    }
}
