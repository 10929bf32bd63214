/*
 * Commits the properties editor's pending edits and writes the project settings file in a fixed
 * order. When a configuration is loaded, pending page values can first be saved inside an edit
 * scope; the configuration is then applied to the project and IntelliSense settings are stored
 * through the build runner. The settings file is written right away when no debugger setup is
 * attached, or, for a new project with a migration callback, only at the very end. The migration
 * callback works on a freshly built configuration, and unless the dialog is closing, pages may be
 * rebuilt and the previous page is reselected by title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        public void Save(bool isClosing = false, ProjectVisitorCallback migrationCallback = null, string mainFileName = null, Action onSave = null)
        {
            SaveAttempted = true;
            bool recreatePages = false;
            SaveResult? saveResult = null;
            VisualGDBProjectSettings2 settings = projectContext2.ProjectSettings;
            // The file name falls back from the saved name to the fallback name, then to the
            // default name.
            if (mainFileName == null)
                mainFileName = settings.SavedFileName ?? projectContext2.fallbackFileName ?? projectContext2.defaultFileName;

            if (currentConfig != null)
            {
                // Page values are saved only in the read-only state; with no page holder but
                // non-empty configuration settings, the pages are rebuilt later instead.
                if (isReadOnly)
                {
                    if (currentPageHolder != null)
                    {
                        using (var scope = new EditScope(this))
                            saveResult = SaveProjectSettings(currentPageHolder, scope);
                    }
                    else if (!currentConfig.Settings.IsEmpty)
                        recreatePages = true;
                }

                currentConfig.EditProject(Configuration.Target, Configuration);

                // Include settings are reapplied only when saving tested the toolchain, after
                // which the runner is set back to idle.
                if (saveResult.HasValue && saveResult.Value.ToolchainTested)
                {
                    List<string> backupsToRestore;
                    currentConfig.ApplyIncludeSettings(buildRunner.IntelliSenseSettings, out backupsToRestore);
                    buildRunner.Complete(null, RunnerState.Idle);
                }

                buildRunner.SaveIntelliSenseSettings(Configuration);
            }

            bool saveSettingsAtEnd = false;
            isReadOnly = false;

            if (onSave != null)
                onSave();

            // For a new project being migrated, the file write is put off until after the callback
            // and page refresh.
            if (migrationCallback != null && projectContext2.isNewProject)
                saveSettingsAtEnd = true;
            else if (debuggerSetup == null)
                SaveSettingsFile(mainFileName);

            isReadOnly = false;

            if (migrationCallback != null)
            {
                // Migration needs every pending change committed, so leftover settings stop it
                // with an exception.
                if (currentConfig != null && currentConfig.Settings != null && !currentConfig.Settings.IsEmpty)
                    throw new Exception("Internal error: cannot commit some of the pending changes. Please re-open the properties dialog.");

                MigrationContext callbackResult = new MigrationContext();
                currentConfig = new ProjectConfiguration(settings, null, CollectIDELevelInfo(), false, null, ContextFlags.Default, debuggerSetup);
                migrationCallback(Configuration, currentConfig, callbackResult);

                SettingsFileFilter filter = AppHost.ActionRunner.ActiveSession;
                if (filter != null)
                    filter.Run();

                // The configuration is built again after the active session filter has run.
                currentConfig = new ProjectConfiguration(settings, null, CollectIDELevelInfo(), false, null, ContextFlags.Default, debuggerSetup);
                if (callbackResult.IncludeSettingsChanged)
                {
                    // A failure here is reported rather than thrown, and the pages are still
                    // marked to be rebuilt.
                    try
                    {
                        List<string> reloadedBackups;
                        currentConfig.ApplyIncludeSettings(buildRunner.IntelliSenseSettings, out reloadedBackups);
                        buildRunner.SaveIntelliSenseSettings(Configuration);
                    }
                    catch (Exception ex)
                    {
                        Dialogs2.ReportException(ex);
                    }

                    recreatePages = true;
                }
            }

            if (!isClosing && currentConfig != null)
            {
                string previousTitle = currentPageHolder?.Text;
                if (recreatePages)
                {
                    using (var scope = new EditScope(this))
                        UpdatePages(currentConfig, scope);
                }

                // If no page has the earlier title, the first on-demand page is selected.
                SelectedPage = onDemandPages.FirstOrDefault(p => (p as PageHolder)?.Text == previousTitle) ?? onDemandPages[0];
            }

            if (saveSettingsAtEnd)
                SaveSettingsFile(mainFileName);

            // This is reached only if no earlier step threw.
            Unsaved = false;
        }
    }
}
