using System;
using System.ComponentModel;
using VisualGDB.Interfaces.Plugins;
using System.IO;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Resolves which settings file applies to the project's current configuration and loads
        /// it, or falls back to default settings when the file does not exist.
        /// </summary>
        protected virtual ProjectContext2 LookupSettingsFile(IProjectDescriptor context)
        {
            string settings = null;
            IVCConfiguration config = (context != null) ? context.Configuration : null;
            // The null check on context above does not protect this line: a null context throws
            // here.
            var projectFileDir = Path.GetDirectoryName(context.Target.l_2);

            ProjectContext2 result = default(ProjectContext2);
            // The default path is the project file's directory plus "<project
            // name>-<configuration>.vgdbsettings", so a project "App.vcxproj" in configuration
            // "Debug" gives "App-Debug.vgdbsettings".
            result.a = Path.Combine(Path.GetDirectoryName(context.Target.l_2), Path.GetFileNameWithoutExtension(context.Target.l_2) + "-" + context.Config.f + ".vgdbsettings");

            // An .androidproj target builds its settings from launch options straight away and
            // never reads a settings file.
            if (context.Target.l_2.EndsWith(".androidproj", StringComparison.InvariantCultureIgnoreCase))
            {
                GDBSessionLaunchOptions options = new GDBSessionLaunchOptions();
                options.ExternalAndroidProjectFile = context.Target.l_2;
                result.f = LaunchSettingsFactory.CreateProjectSettings(options);
                return result;
            }

            if (context.Config.c == "Android")
            {
                ProjectSettingsFileInfo info = context.Target.j_2(null);
                if (!string.IsNullOrEmpty(info.SettingsFile))
                {
                    result.g = info.SettingsFile;
                    if (!info.SettingsFileExists)
                    {
                        result.f = ConfigurationLocator.CreateDefaultSettings();
                        return result;
                    }

                    SettingsFileFilter filter = AppHost.ActionRunner.ActiveSession;
                    // When the filter reports this outcome, the lookup is abandoned as cancelled
                    // instead of falling back to defaults.
                    if (filter.j3(info.SettingsFile, null) == LookupOutcome.d)
                        throw new OperationCanceledException();

                    result.f = VisualGDB.VisualGDBProjectSettings2.Load(info);
                    return result;
                }
            }
            else
            {
                IMakeConfiguration makeConfig = config as IMakeConfiguration;
                if (makeConfig != null)
                {
                    settings = config.ExpandMacros(makeConfig.MainExecutable);
                    // The main executable only counts as a settings file when it ends in
                    // .vgdbsettings; any other value leaves the default path in place.
                    if (settings == null || !settings.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase))
                        settings = null;
                    else if (!Path.IsPathRooted(settings))
                        settings = Path.Combine(projectFileDir, settings);

                    result.b = !w1(makeConfig);
                    result.e = DataExtensions.IsNullOrEmpty(settings);
                    if (!string.IsNullOrEmpty(settings))
                        result.a = settings;
                }
                else
                {
                    // A relative path from the macro is resolved against the project file's
                    // directory.
                    settings = config.ExpandMacros("$(VisualGDBSettingsFile)");
                    if (!string.IsNullOrEmpty(settings))
                    {
                        if (!Path.IsPathRooted(settings))
                            settings = Path.Combine(projectFileDir, settings);

                        result.g = settings;
                        if (File.Exists(settings))
                        {
                            result.f = VisualGDB.VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(settings, context.Target.l_2));
                            return result;
                        }
                    }
                }
            }

            // A path stored in g takes precedence over the default path in a.
            string settingsFile = result.g ?? result.a;
            if (File.Exists(settingsFile))
                result.f = VisualGDB.VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(settingsFile, context.Target.l_2));
            else
                result.f = ConfigurationLocator.CreateDefaultSettings();

            return result;
        }
    }
}
