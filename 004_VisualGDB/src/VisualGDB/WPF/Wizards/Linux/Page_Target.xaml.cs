/*
 * Keeps the Linux target wizard page's controller consistent by reacting to each property change
 * by name. Most branches first recompute the debugging scheme, then either rebuild a toolchain
 * selection controller for the chosen host, refresh a deployment path, apply host settings to the
 * control's resources, or read stored host names keyed by host and toolchain to preselect
 * deployment computers. Clearing _ToolchainTestResult when the toolchain or auto-test setting
 * changes drops any earlier test outcome. Branches end by raising page-visibility or
 * input-validity events so the wizard re-evaluates its pages and inputs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF;
using VisualGDB.WPF.Wizards.Linux;
using ZalmeZa.Commands;
using Microsoft.Win32;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDBExtensibility;
using BSPEngine;

namespace VisualGDB.WPF.Wizards.Linux
{
    /// <summary>
    /// Interaction logic for Page_Target.xaml
    /// </summary>
    internal partial class LinuxTargetPage : UserControl
    {
        public partial class ControllerImpl : WizardPageController
        {
            /// <summary>
            /// The base handler runs first for every name, including null, before any page-specific
            /// reaction.
            /// </summary>
            protected override void OnPropertyChanged(string name)
            {
                base.OnPropertyChanged(name);
                // A null name runs none of the cases below, so no dependent state is refreshed.
                if (name == null)
                    return;

                switch (name)
                {
                    case nameof(BuildOnWindows):
                        UpdateDebuggingScheme();
                        // The Windows toolchain list is only filled when Windows builds are turned
                        // on, not when they are turned off.
                        if (BuildOnWindows)
                            FillWindowsToolchainListIfNeeded();
                        RaiseUpdatePageVisibilityEvent();
                        break;
                    case nameof(BuildOnLinux):
                        UpdateDebuggingScheme();
                        RaiseUpdatePageVisibilityEvent();
                        break;
                    case nameof(BuildComputer):
                        UpdateDebuggingScheme();
                        // An invalid build host disables remote toolchain selection but leaves the
                        // previous RemoteToolchainController in place; only a valid host gets a
                        // new filtered controller.
                        bool validRemoteHost = RemoteHostSettings.IsValid(BuildComputer);
                        RemoteToolchainEnabled = validRemoteHost;
                        if (validRemoteHost)
                            RemoteToolchainController = new ToolchainSelectionController(new ToolchainFilter(BSPEngine.ToolchainType.Linux, BuildComputer), ToolchainSelectionDefaults.Default);
                        break;
                    case nameof(DeploymentComputer):
                        UpdateDebuggingScheme();
                        // The path is recomputed from the new computer and the current path, so
                        // the result depends on both.
                        RemoteDeploymentPath = GetDeploymentDirIfEnabled(DeploymentComputer, RemoteDeploymentPath);
                        HostSettingsPersister.ApplyToResources(_Control.Resources, DeploymentComputer, "RemoteDeploymentHost");
                        break;
                    case nameof(CrossDeploymentComputer):
                        UpdateDebuggingScheme();
                        RemoteHostSettings crossComputer = CrossDeploymentComputer;
                        CrossDeploymentTarget = GetDeploymentDirIfEnabled(crossComputer, CrossDeploymentTarget);
                        // Auto-test defaults to on; with a host name, the stored value for that
                        // host (default 1) decides, e.g. a stored 0 turns it off and 1 or no entry
                        // keeps it on.
                        bool autoTest = true;
                        if (crossComputer != null && crossComputer.HostName != null)
                            autoTest = _AutoTestKey.GetInt(crossComputer.HostName, 1) != 0;
                        AutoTestSettings = autoTest;
                        HostSettingsPersister.ApplyToResources(_Control.Resources, CrossDeploymentComputer, "CrossDeploymentHost");
                        break;
                    case nameof(CrossDeploymentTarget):
                    case nameof(RemoteDeploymentPath):
                        RaiseInputsValidChangedEvent();
                        break;
                    case nameof(AutoTestSettings):
                        RaiseInputsValidChangedEvent();
                        _ToolchainTestResult = null;
                        break;
                    case nameof(CrossToolchain):
                        _ToolchainTestResult = null;
                        // The lookup uses a null host and the cross toolchain's ID, which is null
                        // when no toolchain is selected; a stored string preselects the matching
                        // cross deployment computer.
                        string defaultComputer = _RegKey.Get(KeyFromHostAndToolchain(null, CrossToolchain?.Key.ID)) as string;
                        if (defaultComputer != null)
                            _Control.rheCrossDeploymentComputer.TrySelectMatchingEntry(defaultComputer);
                        RaiseInputsValidChangedEvent();
                        break;
                    case nameof(UseGdbserver):
                        UpdateDebuggingScheme();
                        break;
                    case nameof(UseLXSS):
                    case nameof(SelectedWSLDistro):
                        UpdateDebuggingScheme();
                        if (UseLXSS)
                        {
                            // With WSL on but no distro selected, the previous LXSS controller is
                            // kept unchanged.
                            if (SelectedWSLDistro != null)
                                LXSSToolchainController = new ToolchainSelectionController(new ToolchainFilter(BSPEngine.ToolchainType.Linux, SelectedWSLDistro.GetHostSettings()), ToolchainSelectionDefaults.Default);
                        }
                        RaiseUpdatePageVisibilityEvent();
                        RaiseInputsValidChangedEvent();
                        break;
                    case nameof(RemoteToolchain):
                        _ToolchainTestResult = null;
                        RaiseInputsValidChangedEvent();
                        {
                            // The key pairs the build computer with the remote toolchain ID; a
                            // stored entry enables gdbserver and preselects that host in both
                            // deployment-computer controls, otherwise gdbserver is disabled.
                            var key = _RegKey.Get(KeyFromHostAndToolchain(BuildComputer, RemoteToolchain?.Key.ID)) as string;
                            if (key != null)
                            {
                                UseGdbserver = true;
                                _Control.rheDeploymentComputer.TrySelectMatchingEntry(key);
                                _Control.rheDeploymentComputer2.TrySelectMatchingEntry(key);
                            }
                            else
                                UseGdbserver = false;
                        }
                        break;
                }

            }
        }
    }
}
