/*
 * Builds the debug launch settings for attaching GDB to a running remote process.
 * CreateLaunchOptions first tries to borrow the settings of the active startup project and switch
 * its GDB launch to attach-by-PID. It does this only when the user setting allows it and the
 * project's host matches the attach target's host. Otherwise, or if any step of that attempt
 * throws, it builds minimal Linux settings from the command line action, and
 * ReportAttachErrorAndClose, hooked in as the BeforeLaunch step, does the attach. GetName can
 * supply an optional title as the process name.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Build;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;

partial class StartupProjectAttachLauncher : LaunchSessionBase
{
    readonly string m_ExecutableLinuxPath;
    readonly int m_ProcessID;
    /// <summary>
    /// Process-list parameters: its Action supplies the remote host and the GDB command line, and
    /// UseSudo decides whether GDB runs under sudo on both launch paths.
    /// </summary>
    readonly ProcessListContainer m_RDP;
    readonly string m_InitialCommand;
    readonly string m_Title;
    readonly string m_ExePath;

    public StartupProjectAttachLauncher(ProcessListContainer parameters, string executableWindowsPath, int processID, string initialCommand, string title = null, string exePath = null)
        :
        base(parameters)
    {
        m_ExecutableLinuxPath = executableWindowsPath;
        m_ProcessID = processID;
        m_RDP = parameters;
        m_InitialCommand = initialCommand;
        m_Title = title;
        m_ExePath = exePath;
        m_HostDescriptor = new ProcessIdentity(executableWindowsPath, processID);
    }

    protected override string ProjectName => m_ExecutableLinuxPath;
    public override string ExecutablePath => m_InitialCommand;
    public override string DisplayName => m_ExePath;

    public override int GetName(enum_GETNAME_TYPE type, out string pbstrLongProcessName)
    {
        // Only the title query is overridden, and only when a title was given; every other name
        // type, and a null title, fall through to the base implementation.
        if (type == enum_GETNAME_TYPE.GN_TITLE && m_Title != null)
        {
            pbstrLongProcessName = m_Title;
            return 0;
        }

        return base.GetName(type, out pbstrLongProcessName);
    }

    public override SessionLaunchContext CreateLaunchOptions()
    {
        try
        {
            // Both Yes and Ask enter the reuse attempt; No goes straight to the settings built
            // below.
            if (AppHost.ActionRunner.Settings.Common.Debug.UseProjectSettingsWhenAttaching != VisualGDBSettings.YesNoAsk.No)
            {
                Diagnostics2.Log.Info("Checking if we can reuse startup project settings while attaching...");
                DebugIntegration solution = AppHost.Instance;
                IProjectInfo linuxProject = solution.FindAssociatedVisualGDBProject(solution.ActiveProjectPath);
                // Each failed check here throws rather than returning, so the catch below logs the
                // reason and execution falls through to the built settings.
                if (linuxProject == null)
                    throw new Exception($"Could not find startup project: {solution.ActiveProjectPath}");
                var settings = ProjectFileHelper.LoadSettings(linuxProject.GetSettingsFileInfo(null));
                var linuxProjectSettings = settings.Project as LinuxProjectSubsystemSettings;
                if (linuxProjectSettings == null)
                    throw new Exception("Startup project is not a Linux project");
                var debugSettings = settings.Debug as DirectDebugSubsystemSettingsBase;
                if(debugSettings == null)
                    throw new Exception("Not a directly debugged project");
                var debugParameters = debugSettings.LaunchGDBSettings;
                // Reuse is only considered when the project's deployment host, or a copy of its
                // build host when no deployment host is set, has the same host name as the host
                // being attached to; a mismatch skips to the fallback without any prompt.
                if ((linuxProjectSettings.DeploymentHost ?? AppHost.ActionRunner.Stores.AliasStore.MakeCopy(linuxProjectSettings.BuildHost, true))?.HostName == m_RDP.Action.RemoteHost.HostName)
                {
                    bool reuse = false;
                    switch (AppHost.ActionRunner.Settings.Common.Debug.UseProjectSettingsWhenAttaching)
                    {
                        case VisualGDBSettings.YesNoAsk.Yes:
                            reuse = true;
                            break;
                        // With Ask the user is prompted; ticking the checkbox stores the answer as
                        // Yes or No and saves the settings, so later attaches skip the prompt.
                        case VisualGDBSettings.YesNoAsk.Ask:
                            bool dontAskAgain = false;
                            reuse = AdvancedMessageBox.Show(AppHost.GUIService, $"Do you want to inherit path mappings and other settings from {Path.GetFileNameWithoutExtension(linuxProject.FullName)}?", "VisualGDB", CommonMessageBoxImageType.Question, 
                                "Do not show this message again", ref dontAskAgain, CommonDialogResult.Yes, CommonDialogResult.No) == CommonDialogResult.Yes;
                            if (dontAskAgain)
                            {
                                AppHost.ActionRunner.Settings.Common.Debug.UseProjectSettingsWhenAttaching = reuse ? VisualGDBSettings.YesNoAsk.Yes : VisualGDBSettings.YesNoAsk.No;
                                AppHost.ActionRunner.Settings.Save();
                            }
                            break;
                    }

                    if (reuse)
                    {
                        // The project's launch parameters are replaced with attach-by-PID ones
                        // that keep its GDB executable, environment and remote host override. The
                        // debugged program and gdbserver override are kept when the original
                        // parameter type carries them, and the gdbserver port falls back to 2000
                        // when it does not. Because this path attaches by PID itself, it sets no
                        // BeforeLaunch hook.
                        debugSettings.LaunchGDBSettings = new VisualGDBProjectHelpers.GDBLaunchParametersAttach()
                        {
                            AttachMode = AutoAttachMode.AttachByPID,
                            AutoAttachPID = m_ProcessID,
                            DebuggedProgram = (debugParameters as GDBLaunchParametersWithMainEXE)?.DebuggedProgram,
                            GDBEnvironment = debugParameters.GDBEnvironment,
                            GDBExe = debugParameters.GDBExe,
                            GDBServerOverride = (debugParameters as GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerOverride,
                            GDBServerPort = (debugParameters as GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerPort ?? 2000,
                            RemoteHostOverride = debugParameters.RemoteHostOverride,
                        };
                        // Sudo is only forced on for remote-debug settings; other direct-debug
                        // settings keep their own value.
                        if(m_RDP.UseSudo)
                        {
                            if(debugSettings is RemoteDebugSubsystemSettings sudoSettings)
                                sudoSettings.RunGDBUnderSudo = true;

                        }
                        // The loaded project settings, now modified in place, are returned as the
                        // cooked settings together with the project info.
                        return new SessionLaunchContext(LaunchSettingsFactory.CreateProjectInfo(linuxProject, settings)) { CookedSettings = settings };
                    }
                }
            }
        }
        catch(Exception ex)
        {
            // Failures are only logged; the method continues with the built settings.
            Diagnostics2.Log.Error(ex, "Failed to load startup project settings");
        }

        // Fallback settings: the attach host becomes the build host, a dummy build targets the
        // stored path with the default GCC toolchain key, and remote debugging runs under sudo if
        // requested.
        var customSettings = new VisualGDBProjectSettings2()
        {
            Project = new LinuxProjectSubsystemSettings()
            {
                BuildHost = m_RDP.Action.RemoteHost,
            },
            Build = new DummyBuildSubsystemSettings()
            {
                AbsoluteTargetPath = m_ExecutableLinuxPath,
                ToolchainID = new ToolchainKey { ID = "com.dravidor.toolchain.default-gcc" },
            },
            Debug = new RemoteDebugSubsystemSettings()
            {
                RunGDBUnderSudo = m_RDP.UseSudo,
            }
        };

        var parameters = (DirectDebugSubsystemSettingsBase)customSettings.Debug;
        // GDB settings come from the command line action with NoAutoStart; the attach itself is
        // left to the BeforeLaunch hook.
        parameters.LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(m_RDP.Action, SessionStartMode.NoAutoStart);
        customSettings.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;
        // No project info is passed on this path, and BeforeLaunch receives the GDB session so it
        // can attach to the stored PID.
        return new SessionLaunchContext(null) { CookedSettings = customSettings, BeforeLaunch = ReportAttachErrorAndClose };
    }

    private void ReportAttachErrorAndClose(GdbSession2 obj)
    {
        string error;
        // Attach uses the stored PID; on failure the GDB message is included when it is non-empty,
        // and a generic permissions hint is shown otherwise. Nothing is shown on success.
        if (!obj.Attach(m_ProcessID, out error, false))
        {
            if (!string.IsNullOrEmpty(error))
                ErrorReporter.ShowError(string.Format("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions.", error));
            else
                ErrorReporter.ShowError("Cannot attach to the process. Please ensure that you have sufficient security permissions.");
        }
    }
}
