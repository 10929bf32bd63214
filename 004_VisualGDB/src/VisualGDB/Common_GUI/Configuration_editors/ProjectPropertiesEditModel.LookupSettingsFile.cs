/*
 * Finds and loads the debug settings for one project configuration, returning a ProjectContext2
 * that holds the loaded or default settings plus the file names used to find them. The source
 * depends on the project kind: a .androidproj file builds settings from launch options, the
 * Android platform asks the target for its settings file, a make configuration reads its main
 * executable path, and anything else expands a settings-file macro. Cases not settled early fall
 * through to a final step that loads an existing file or creates defaults.
 */
using System;
using System.ComponentModel;
using VisualGDB.Interfaces.Plugins;
using System.IO;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        protected virtual ProjectContext2 LookupSettingsFile(IProjectDescriptor context)
        {
            string settings = null;
            IVCConfiguration config = (context != null) ? context.Configuration : null;
            var projectFileDir = Path.GetDirectoryName(context.Target.ProjectFilePath);

            ProjectContext2 result = default(ProjectContext2);
            // The default name is the project file's directory and base name, a dash and the
            // configuration name; for example, C:\p\app.vcxproj with configuration Debug gives
            // C:\p\app-Debug.vgdbsettings.
            result.defaultFileName = Path.Combine(Path.GetDirectoryName(context.Target.ProjectFilePath), Path.GetFileNameWithoutExtension(context.Target.ProjectFilePath) + "-" + context.Config.Name + ".vgdbsettings");

            if (context.Target.ProjectFilePath.EndsWith(".androidproj", StringComparison.InvariantCultureIgnoreCase))
            {
                GDBSessionLaunchOptions options = new GDBSessionLaunchOptions();
                options.ExternalAndroidProjectFile = context.Target.ProjectFilePath;
                // Project files ending in .androidproj skip every file lookup, and their settings
                // come from launch options that point at the project file.
                result.ProjectSettings = LaunchSettingsFactory.CreateProjectSettings(options);
                return result;
            }

            if (context.Config.Platform == "Android")
            {
                ProjectSettingsFileInfo info = context.Target.GetSettingsFileInfo(null);
                if (!string.IsNullOrEmpty(info.SettingsFile))
                {
                    result.fallbackFileName = info.SettingsFile;
                    if (!info.SettingsFileExists)
                    {
                        // A settings file that is named but missing yields defaults, while
                        // fallbackFileName still records where it belongs.
                        result.ProjectSettings = ConfigurationLocator.CreateDefaultSettings();
                        return result;
                    }

                    SettingsFileFilter filter = AppHost.ActionRunner.ActiveSession;
                    // Cancelling the edit query aborts the whole lookup with
                    // OperationCanceledException instead of loading the file.
                    if (filter.QueryEditFile(info.SettingsFile, null) == System.Windows.Forms.DialogResult.Cancel)
                        throw new OperationCanceledException();

                    result.ProjectSettings = VisualGDB.VisualGDBProjectSettings2.Load(info);
                    return result;
                }
            }
            else
            {
                IMakeConfiguration makeConfig = config as IMakeConfiguration;
                if (makeConfig != null)
                {
                    settings = config.ExpandMacros(makeConfig.MainExecutable);
                    // Only an expanded value ending in .vgdbsettings, in any case, counts as a
                    // settings path, and a relative one is resolved against the project file's
                    // directory.
                    if (settings == null || !settings.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase))
                        settings = null;
                    else if (!Path.IsPathRooted(settings))
                        settings = Path.Combine(projectFileDir, settings);

                    // Non-makefile configurations are marked read-only, and an empty settings
                    // value marks the project as new and keeps the default name.
                    result.isReadOnly = !makeConfig.IsMakefileConfiguration;
                    result.isNewProject = DataExtensions.IsNullOrEmpty(settings);
                    if (!string.IsNullOrEmpty(settings))
                        result.defaultFileName = settings;
                }
                else
                {
                    // An empty expansion of this macro leaves fallbackFileName null, so the final
                    // step uses defaultFileName.
                    settings = config.ExpandMacros("$(VisualGDBSettingsFile)");
                    if (!string.IsNullOrEmpty(settings))
                    {
                        if (!Path.IsPathRooted(settings))
                            settings = Path.Combine(projectFileDir, settings);

                        result.fallbackFileName = settings;
                        // A missing file is still kept as fallbackFileName, so the final step
                        // looks for it rather than for the default name.
                        if (File.Exists(settings))
                        {
                            result.ProjectSettings = VisualGDB.VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(settings, context.Target.ProjectFilePath));
                            return result;
                        }
                    }
                }
            }

            // A path stored in fallbackFileName takes precedence over defaultFileName.
            string settingsFile = result.fallbackFileName ?? result.defaultFileName;
            // This step is reached by Android targets with no settings file, by make
            // configurations, and by macro lookups whose file was not found.
            if (File.Exists(settingsFile))
                result.ProjectSettings = VisualGDB.VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(settingsFile, context.Target.ProjectFilePath));
            else
                result.ProjectSettings = ConfigurationLocator.CreateDefaultSettings();

            return result;
        }
    }
}
