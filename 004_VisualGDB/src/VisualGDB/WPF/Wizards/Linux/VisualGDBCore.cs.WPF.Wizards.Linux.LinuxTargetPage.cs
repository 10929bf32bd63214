/*
 * Helpers build a lookup key from a toolchain and host, choose a deployment directory for a host,
 * and rebuild the debug session layout from the current build mode. The layout update clears any
 * stored toolchain test result, then raises the inputs-valid event so the page re-checks its
 * inputs.
 */
namespace VisualGDB.WPF.Wizards.Linux {
    /// <summary>
    /// Interaction logic for LinuxTargetPage.xaml
    /// </summary>
    internal partial class LinuxTargetPage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {

        public partial class ControllerImpl : Dravidor.GUI.Portable.Dialogs.WizardPageController {
            private string KeyFromHostAndToolchain(ZalmeZa.Commands.RemoteHostSettings remoteHost, string toolchainID) {
                if ((null == toolchainID))
                    return null;
                string host;
                if ((remoteHost != null))
                    host = remoteHost.HostName;
                else
                    host = "localhost";
                // The LinuxSubsystem transport replaces any host name with "<lxss>"; otherwise an
                // empty name falls back to "localhost". For example, toolchain "t1" with no host
                // gives "t1@localhost".
                if ((remoteHost != null) && (remoteHost.Transport == ZalmeZa.Commands.TransportType.LinuxSubsystem))
                    host = "<lxss>";
                else if (string.IsNullOrEmpty(host))
                    host = "localhost";
                return toolchainID + "@" + host;
            }

            private string GetDeploymentDirIfEnabled(ZalmeZa.Commands.RemoteHostSettings settings, string defaultText) {
                if (!ZalmeZa.Commands.RemoteHostSettings.IsValid(settings))
                    return null;
                // A directory stored for this host wins over defaultText; the host's temporary
                // directory is the last fallback.
                string dir = _DirRegKey.Get(settings.HostName) as string;
                if ((dir != null))
                    return dir;
                else if (!string.IsNullOrEmpty(defaultText))
                    return defaultText;
                else
                    return HostDirectoryResolver.Create(settings.HostName).TemporaryDirectory;
            }

            private void UpdateDebuggingScheme() {
                _ToolchainTestResult = null;
                // Only the non-Windows, non-LXSS layout passes the deployment computer, and only
                // when gdbserver is used.
                if (BuildOnWindows)
                    DebugLayout = new SessionLayout(null, CrossDeploymentComputer, false);
                else if (UseLXSS)
                    DebugLayout = new SessionLayout(true);
                else
                    DebugLayout = new SessionLayout(BuildComputer, UseGdbserver ? DeploymentComputer : null, false);
                RaiseInputsValidChangedEvent();
            }
        }
    }
}
