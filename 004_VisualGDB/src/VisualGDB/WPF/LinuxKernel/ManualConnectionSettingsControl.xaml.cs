/*
 * Code-behind for a user control holding one routed click handler, Button_Click, for a button
 * declared in its markup.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;
using VisualGDBExtensibility;
using VisualGDB.Common_GUI;
using System.Windows.Threading;

namespace VisualGDB.WPF.LinuxKernel
{
    public partial class ManualConnectionSettingsControl : UserControl
    {
        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
