/*
 * Adjusts CMake editing for Zephyr-based NRF Connect projects. PrepareTarget redirects edits aimed
 * at the ELF target to the app target. AddLibrary runs the new-item dialog and records the chosen
 * library name. It then links a generated CMake snippet and source file into the project. The
 * recorded names make HasLoadedTargets report true, are saved as state by ApplyTargetOverrides,
 * and are discarded by ClearTargets. GetTargetTypeKeywords classifies the "app" target as an
 * executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardaTec.Dialogs;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

internal class ZephyrTarget : CMakeEditManager
{
    /// <summary>
    /// Names of libraries created through AddLibrary since the last ClearTargets.
    /// </summary>
    readonly List<string> mNewLibraries = new List<string>();
    readonly NRFConnectCMakeProject Project;

    public ZephyrTarget(NRFConnectCMakeProject project)
        : base(project)
    {
        Project = project;
    }

    /// <summary>
    /// Component definitions are looked up in the "nrfconnect" subdirectory of the target
    /// definitions directory, combined with the base class's definitions.
    /// </summary>
    protected override ComponentLocation GetBaseDefinitions() { return new ComponentLocation(Path.Combine(Project.TargetDefinitions.Directory, "nrfconnect"), Diagnostics2.Log, base.GetBaseDefinitions()); }

    public override void PrepareTarget(ref ProjectModel2.ProjectTarget target, CMakeEditManager.ResolveMode mode)
    {
        // If CurrentTargets is null, the comparison is against null. A non-null target then passes
        // through unchanged, and the mode argument is not used.
        if (target == Project.CurrentTargets?.ELFTarget)
        {
            ProjectModel2.ProjectTarget mainComponent = Project.CurrentTargets?.AppTarget;
            if (mainComponent == null)
                throw new Exception("Failed to locate main ESP-IDF component");
            target = mainComponent;
        }
    }

    #region Add new Zephyr library
    public void AddLibrary()
    {
        // New libraries are placed under the cached main source directory. The method throws when
        // that directory is unknown.
        string targetDirectory = Project.CachedInfo?.MainSourceDirectory;
        if (targetDirectory == null)
            throw new Exception("Unknown main source directory");
        FolderInfo folder = new FolderInfo(targetDirectory, PathKind.Directory);
        AddNewProjectItemWindow.Item[] aItems = new AddNewProjectItemWindow.Item[]
        {
            new AddNewProjectItemWindow.Item()
            {
                Name = "Zephyr Library",
                Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
                FileNameBase = "Library",
            }
        };
        AddNewProjectItemWindow.RunResult runResult = AddNewProjectItemWindow.Run(AppHost.GUIService, aItems, folder.DefaultLocation, new ServiceProvider<NRFConnectCMakeProject>(Project), null);
        // A null Item means the dialog produced no item, so nothing is recorded or linked.
        if (runResult.Item == null)
            return;
        mNewLibraries.Add(runResult.FinalName);

        var dir = Project.GetBrowseSettings(Path.Combine(runResult.Location, runResult.FinalName));

        const string cmakeTemplate = "zephyr_library($$TARGETNAME$$)\r\nzephyr_library_sources($$TARGETNAME$$ $$TARGETSOURCES$$)\r\nzephyr_link_libraries(${ZEPHYR_CURRENT_LIBRARY})";

        // The generated source file's name and the CMake text both use the $$TARGETNAME$$ token.
        // Both are tied to the final name passed here.
        LinkTargetReference(dir, runResult.FinalName, cmakeTemplate, new FileTemplate[] { new FileTemplate() { FileName = "$$TARGETNAME$$.cpp", Contents = "//TODO: add your library code here" } }, null, CMakeEditManager.LinkOptions.OpenFile);
    }
    /// <summary>
    /// Libraries that are pending but not yet reloaded still count as loaded targets.
    /// </summary>
    protected override bool HasLoadedTargets { get => base.HasLoadedTargets || mNewLibraries.Count > 0; }
    protected override void ClearTargets()
    {
        base.ClearTargets();
        mNewLibraries.Clear();
    }

    public override CMakeEditManager.ItemReferenceRenamer ApplyTargetOverrides(ProjectModel2 model, out ProjectStateData state)
    {
        // The base override still runs for its renamer result. Its state output is replaced by the
        // list of new library names.
        var result = base.ApplyTargetOverrides(model, out state);
        state = new StringListSettings() { Entries = mNewLibraries.ToArray() };
        return result;
    }

    protected override HashSet<string> GetTargetTypeKeywords(ProjectModel2.ProjectTarget target)
    {
        var filter = base.GetTargetTypeKeywords(target);
        // For the target named "app", EXECUTABLE is added and STATIC_LIBRARY is removed. This
        // makes it classify as an executable.
        if (target?.RawModel?.name == "app")
        {
            filter.Add("EXECUTABLE");
            filter.Remove("STATIC_LIBRARY");
        }
        return filter;
    }
    #endregion
}
