/*
 * Chooses a data template for each BSP scope item. Platform items always get PlatformTemplate. Any
 * other item gets DropDownDomainTemplate when its container sits inside a ComboBoxItem, and
 * DomainTemplate otherwise, so a domain can look different in a drop-down list.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF.Embedded.Xilinx
{
    public class BSPScopeSelector : DataTemplateSelector
    {
        public DataTemplate PlatformTemplate {get; set;}
        public DataTemplate DomainTemplate {get; set; }

        public DataTemplate DropDownDomainTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if(item is XilinxPlatformScopeItem)
                return PlatformTemplate;

            if(Dravidor.GUI.WPF.WPFTools.FindVisualParent<ComboBoxItem>(container) == null)
                return DomainTemplate;
            else
                return DropDownDomainTemplate;
        }
    }
}
