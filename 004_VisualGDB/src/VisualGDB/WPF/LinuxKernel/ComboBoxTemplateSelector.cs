/*
 * Chooses between two data templates for the same item: PopupTemplate when the container sits
 * inside a ComboBoxItem, as in the drop-down list, and NormalTemplate otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VisualGDB.WPF.LinuxKernel
{
    public class ComboBoxTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NormalTemplate
        {
            get; set;
        }
        public DataTemplate PopupTemplate
        {
            get; set;
        }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            bool popup = false;

            // Checks the container itself first, then each visual parent in turn, until GetParent
            // yields null at the root.
            for (DependencyObject d = container; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is ComboBoxItem)
                {
                    popup = true;
                    break;
                }
            }

            if (!popup)
            {
                return NormalTemplate;
            }
            else
            {
                return PopupTemplate;
            }
        }
    }
}
