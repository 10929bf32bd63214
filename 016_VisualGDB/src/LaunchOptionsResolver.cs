/*
 * Resolves the GDB session launch options for a project, or for the startup project when none is
 * given. A project whose settings file exists gets options built from those loaded settings. An
 * Android project, recognised by its platform or by a .androidproj extension, gets options that
 * only point at its project file. Any other project throws, with a message naming the likely
 * cause. The requested debugger setup name is then set on whichever options were built.
 */
using System;
using EnvDTE;
using System.Windows;
using VisualGDB;
using VisualGDB.Dialogs;
using VisualGDBExtensibility;
using System.IO;
using MeldeTia.Tools;
using System.Windows.Controls;
using System.Windows.Threading;

static class LaunchOptionsResolver
{
    /// <summary>
    /// Returns the GDB session options for the given project or for the startup project.
    /// </summary>
    /// <param name="proj">Project for which to get the launch options.</param>
    public static GDBSessionLaunchOptions GetLaunchOptions(this AddIn package, Project proj = null, string debuggerSetup = null)
    {
        // The startup project found here is lost, because proj is a plain parameter of this
        // method; a caller that needs it should call ResolveLaunchOptions.
        return ResolveLaunchOptions(package, ref proj, debuggerSetup);
    }

    /// <summary>
    /// proj is passed by ref so that, when it comes in null, the caller gets back the startup
    /// project that was used.
    /// </summary>
    public static GDBSessionLaunchOptions ResolveLaunchOptions(this AddIn app, ref Project proj, string debuggerSetup = null)
    {
        if (proj == null)
            proj = ProjectLocator.GetStartupProjectOrThrow(app.Dte2);
        // Covers a locator that returns null instead of throwing.
        if (proj == null)
            throw new Exception("Failed to determine the startup project");

        var evd = ProjectLocator.GetLaunchSettings(proj, false, null);
        GDBSessionLaunchOptions launchOptions = null;

        // An existing settings file wins over both Android checks, so an Android-platform project
        // that has one is still loaded from its settings.
        if (!string.IsNullOrEmpty(evd.settingsFilePath) && File.Exists(evd.settingsFilePath))
        {
            // ToSettingsFileInfo is called twice: once to load the settings and again for
            // MainSettingsFile.
            launchOptions = new GDBSessionLaunchOptions(LaunchSettingsFactory.CreateProjectInfo(app.WrapProject(proj, true), ProjectFileHelper.LoadSettings(LaunchSettings.ToSettingsFileInfo(evd))))
            {
                MainSettingsFile = LaunchSettings.ToSettingsFileInfo(evd)
            };
        }
        else if (evd.platform == "Android")
            launchOptions = new GDBSessionLaunchOptions
            {
                ExternalAndroidProjectFile = proj.FullName
            };
        else if (proj.FullName?.EndsWith(".androidproj", StringComparison.InvariantCultureIgnoreCase) == true)
            launchOptions = new GDBSessionLaunchOptions
            {
                ExternalAndroidProjectFile = proj.FullName
            };
        else if (evd.settingsFilePath == null)
            throw new Exception("Cannot find a VisualGDB-based project.\n Please create a project with VisualGDB wizard and set it as a startup project.");
        else if (!File.Exists(evd.settingsFilePath))
            throw new Exception(evd.settingsFilePath + " does not exist!");
        else
            throw new Exception("Unexpected error while locating launch options");


        // Every path that does not set launchOptions throws, so it is non-null here; a null
        // debuggerSetup simply leaves DebuggerSetupName null.
        launchOptions.DebuggerSetupName = debuggerSetup;

        return launchOptions;
    }
}
