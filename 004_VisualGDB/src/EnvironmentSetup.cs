/*
 * Applies a caller-supplied change to a project's debug settings of the requested type, then saves
 * the project. External projects are changed through the solution element found by their saved
 * file path; other projects are changed through their project settings directly.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using VisualGDB.Android;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBExtensibility;

internal class DebugSettingsUpdater<SettingsType> : ExtremeOperationPrivateMetadata where SettingsType : DebugSubsystemSettingsBase
{
    private PathSegments _info;
    private readonly Action<SettingsType> _onLoad;

    public DebugSettingsUpdater(PathSegments info, Action<SettingsType> onLoad)
    {
        _info = info;
        _onLoad = onLoad;
    }

    public void ApplyAndSave()
    {
        var projectSettings = _info as PathSegments;

        // A null _info gives false here and takes the else branch; both branches require _info to
        // be a ProjectContext4.
        if (projectSettings?.IsExternal ?? false)
        {
            var project = ((ProjectContext4)_info).ProjectSettings;
            // A missing element and one that isn't a CMakeConfiguration2 both end in the exception
            // below.
            var externalProject = AppHost.ActionRunner.ActiveSession.FindSolutionElementByFilePath(project.SavedFileName) as CMakeConfiguration2;
            if (externalProject == null)
                throw new Exception("Failed to locate the project object for " + project.SavedFileName);

            var sdSettings = externalProject.rootElement.SystemDependent.CustomSettings as SettingsType;

            if (sdSettings != null)
                _onLoad(sdSettings);

            externalProject.SaveAndReload();
        }
        else
        {
            var sdSettings = ((ProjectContext4)_info).ProjectSettings.Debug as SettingsType;

            // When the stored settings aren't SettingsType, the callback is skipped but the
            // project is still saved.
            if (sdSettings != null)
                _onLoad(sdSettings);

            ((ProjectContext4)_info).ProjectSettings.SaveOrThrow();
        }
    }
}
