/*
 * Saves the Linux target page's settings when the wizard moves to the next page. The selected
 * toolchain is tested first if it has not been tested yet. The page then writes the build mode,
 * the deployment computer, the paths and the auto-test flag to several registry keys, and has the
 * active toolchain controller save its own preferences. Any pending actions are shown before
 * control passes to the base controller.
 */
namespace VisualGDB.WPF.Wizards.Linux
{
    /// <summary>
    /// Interaction logic for LinuxTargetPage.xaml
    /// </summary>
    internal partial class LinuxTargetPage : System.Windows.Controls.UserControl
    {
        public partial class ControllerImpl : Dravidor.GUI.Portable.Dialogs.WizardPageController
        {
            public override void CommitPage(Dravidor.GUI.Portable.Dialogs.PageCommitMode commitMode)
            {
                // Settings are saved only for NextPageSelected; other commit modes go straight to
                // the base call.
                if (commitMode == Dravidor.GUI.Portable.Dialogs.PageCommitMode.NextPageSelected)
                {
                    Diagnostics2.Log.Info("Committing LinuxTargetPage...");

                    // Declining the prompt throws OperationCanceledException, which leaves the
                    // page before any registry value is written.
                    if (_ToolchainTestResult == null)
                    {
                        TestCurrentSettings();
                        if (_ToolchainTestResult?.RetryFixedFlags == true)
                        {
                            if (!Dialogs2.AskYesNo($"The selected toolchain does not support the {_LanguageStd?.Name} language standard. Do you want to create the project anyway?"))
                            {
                                throw new System.OperationCanceledException();
                            }
                        }
                    }

                    Diagnostics2.Log.Info("Toolchain tested");

                    // Stored modes are 0 for a remote build, 1 for building on Windows and 2 for
                    // LXSS. UseLXSS is checked first, so if both flags were true, 2 would be
                    // stored.
                    int crossCompileMode = 0;
                    if (UseLXSS)
                    {
                        crossCompileMode = 2;
                    }
                    else if (BuildOnWindows)
                    {
                        crossCompileMode = 1;
                    }

                    _GeneralRegKey.Write("CrossCompile", crossCompileMode);
                    if (BuildOnWindows)
                    {
                        _RegKey.Write(KeyFromHostAndToolchain(null, CrossToolchain.Key.ID),
                            CrossDeploymentComputer?.ShortName);
                        _DirRegKey.Write(CrossDeploymentComputer?.HostName, CrossDeploymentTarget);
                        // Only an explicit false stores 0; true and null both store 1.
                        _AutoTestKey.Write(CrossDeploymentComputer?.HostName, AutoTestSettings != false ? 1 : 0);
                    }
                    else
                    {
                        if (UseLXSS)
                        {
                            // The deployment computer's name is stored only when gdbserver is
                            // used; otherwise null is written under this key.
                            _RegKey.Write(KeyFromHostAndToolchain(BuildComputer, LXSSToolchain.Key.ID), UseGdbserver ? DeploymentComputer.ShortName : null);
                        }
                        else
                        {
                            _RegKey.Write(KeyFromHostAndToolchain(BuildComputer, RemoteToolchain.Key.ID), UseGdbserver ? DeploymentComputer.ShortName : null);
                            _RegKey.WriteDefault(BuildComputer.ShortName);
                        }

                        // DeploymentComputer may be null here, so the deployment path is saved
                        // only when it is set.
                        if (DeploymentComputer != null)
                        {
                            _DirRegKey.Write(DeploymentComputer.HostName, RemoteDeploymentPath);
                        }
                    }

                    if (BuildOnWindows)
                    {
                        CrossToolchainController?.SaveToRegistry();
                    }
                    else if (UseLXSS)
                    {
                        Diagnostics2.Log.Info("Saving preferences");
                        LXSSToolchainController.SaveToRegistry();
                    }
                    else
                    {
                        RemoteToolchainController?.SaveToRegistry();
                    }

                    if (AppHost.ActionRunner.HasPendingActions)
                    {
                        Dialogs2.ShowPendingActions();
                    }

                    Diagnostics2.Log.Info("Page committed");
                }

                // Runs for every commit mode, after this page's own saving.
                base.CommitPage(commitMode);
            }
        }
    }
}
