/*
 * Chooses the WPF data template for a connection-settings item by its runtime type: SSH settings
 * get the SSH template, and any other item gets null.
 */
using VisualTTY;

using System.Windows;
using System.Windows.Controls;

namespace SmarTTY.GUI
{
    public class ConnectionTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SSH { get; set; }
        public DataTemplate Serial { get; set; }
        public DataTemplate Telnet { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is SSHConnectionSettings)
                return SSH;
            return null;
        }
    }
}
