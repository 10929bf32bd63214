/*
 * Code-behind for a window that implements IThemedSettingsGroupBoxHost. Its private methods carry
 * the signatures of an OK/Cancel bar's cancellable OK event, routed button clicks for adding and
 * cloning presets and for editing advanced settings, a file selector's path mapping and a combo
 * box delete callback.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;
using Dravidor.GUI.WPF;
using Dravidor;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using System.Windows.Threading;
using VisualGDB.Common_GUI;
using System.Windows.Interop;
using AlviVia;
using GalleRio;
using Dravidor.GUI.WPF.Controls.Basic;

namespace VisualGDB.WPF.LinuxKernel
{
    public partial class KernelQuickDebugWindow : Window, IThemedSettingsGroupBoxHost
    {
        private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
        {
        }

        private void AdvancedComboBox_CustomDeleteHandler(object obj)
        {
        }

        private void AddNewPreset_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ClonePreset_Click(object sender, RoutedEventArgs e)
        {
        }

        private void FileSelector_MapPath(object sender, Dravidor.GUI.WPF.FilesAndLists.MapPathEventArgs e)
        {
        }

        private void EditAdvancedSettings_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns null, so any caller of this provider receives no RemoteHostSettings.
        /// </summary>
        private ZalmeZa.Commands.RemoteHostSettings KernelSessionSettingsControl_ProvideDeployTarget()
        {
            return null;
        }
    }
}
