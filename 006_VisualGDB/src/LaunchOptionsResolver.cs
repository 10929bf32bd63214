/*
 * Builds GDB session launch options for a project, using the DTE startup project when none is
 * given. The project's VisualGDB info decides the source: an existing main settings file is read
 * into options, and an Android toolchain or an .androidproj file becomes an external Android
 * project. Any other case throws. The debugger setup override is applied last, whatever branch was
 * taken.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using System;
using VisualGDB;

internal static class LaunchOptionsResolver
{
    public static GDBSessionLaunchOptions CreateLaunchOptions(AddInContext context, Project prj = null, string debuggerSetupOverrideName = null)
    {
        // The ref argument only updates this method's own parameter, so the project resolved here
        // is not passed back to the caller.
        return CreateLaunchOptionsFor(context, ref prj, debuggerSetupOverrideName);
    }

    /// <summary>
    /// With ref, a caller that passes null gets back the startup project that was actually used.
    /// </summary>
    public static GDBSessionLaunchOptions CreateLaunchOptionsFor(AddInContext context, ref Project prj, string debuggerSetupOverrideName = null)
    {
        if (prj == null)
            prj = ProjectService.GetStartupProject(context.Dte);
        if (prj == null)
            throw new System.Exception("Failed to determine the startup project");
        var info = ProjectService.GetVGDBProjectInfo(prj, false, null);
        GDBSessionLaunchOptions options = null;
        // Existence is checked on MainSettingsFile, but the settings are read from
        // ProjectInfo.GetEffectiveSettingsFileName(info), which is also stored on the options.
        if (!string.IsNullOrEmpty(info.MainSettingsFile) && System.IO.File.Exists(info.MainSettingsFile))
            options = new GDBSessionLaunchOptions(SettingsLoader.ReadLaunchOptions(context.GetLocalProjectPath(prj, true), SettingsPathBuilder.ReadMainSettings(ProjectInfo.GetEffectiveSettingsFileName(info)))) { MainSettingsFile = ProjectInfo.GetEffectiveSettingsFileName(info) };
        else if (info.ToolchainType == "Android")
            options = new GDBSessionLaunchOptions() { ExternalAndroidProjectFile = prj.FullName };
        else if (prj.FullName != null && StringComparer.InvariantCultureIgnoreCase.Compare(System.IO.Path.GetExtension(prj.FullName), ".androidproj") == 0)
            options = new GDBSessionLaunchOptions() { ExternalAndroidProjectFile = prj.FullName };
        else if (info.MainSettingsFile != null)
        {
            // MainSettingsFile is non-null here but was empty or missing at the first check, which
            // gives the "does not exist" message. The second message is only reached if the file
            // appeared between the two checks.
            if (!System.IO.File.Exists(info.MainSettingsFile))
                throw new Exception(info.MainSettingsFile + " does not exist!");
            else
                throw new System.Exception("Unexpected error while locating launch options");
        }
        else
        {
            throw new System.Exception("Cannot find a VisualGDB-based project.\n Please create a project with VisualGDB wizard and set it as a startup project.");
        }

        // This runs after every successful branch, so a null override leaves DebuggerSetupName
        // null.
        options.DebuggerSetupName = debuggerSetupOverrideName;
        return options;
    }
}
