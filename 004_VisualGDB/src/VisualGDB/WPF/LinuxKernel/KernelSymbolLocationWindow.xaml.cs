/*
 * Code-behind for a window that holds a handler with the OK/Cancel bar's cancellable OK event
 * signature.
 */
using System.Windows;

namespace VisualGDB.WPF.LinuxKernel
{
    public partial class KernelSymbolLocationWindow : Window
    {
        private void OKCancelBar_OKClicked(object sender, Dravidor.GUI.WPF.Controls.Basic.OKCancelBar.CancellableEventArgs e)
        {
        }
    }
}
