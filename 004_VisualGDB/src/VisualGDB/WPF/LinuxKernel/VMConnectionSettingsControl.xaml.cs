/*
 * Code-behind for a user control exposing LocateMachine_Click with the standard routed-event
 * signature, so its markup can attach it to a button's Click event.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;
using Dravidor;
using VisualGDBExtensibility;
using AlviVia;
using System.Windows.Threading;

namespace VisualGDB.WPF.LinuxKernel
{
    /// <summary>
    /// Interaction logic for VMConnectionSettingsControl.xaml
    /// </summary>
    public partial class VMConnectionSettingsControl : UserControl
    {
        private void LocateMachine_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
