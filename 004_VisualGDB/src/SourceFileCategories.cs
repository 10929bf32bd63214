/*
 * Adds two filter categories under a target's node: "Embedded Resources" with the given resources,
 * and "Linker Scripts" with at most one linker script entry.
 */
using VisualGDB.CMakeClient;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;

internal class EmbeddedResourceCategory : SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FilterDefinition
{
    public EmbeddedResourceCategory(ProjectModel2.ProjectTarget target, ResourceEntry[] resources)
        : base(new SourceFileCategory { FilterName = "Embedded Resources" }, target)
    {
        // Resources are added in array order; an empty array yields an empty category.
        foreach (ResourceEntry resource in resources)
            Items.Add(resource);
    }
}

internal class LinkerScriptCategory : SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FilterDefinition
{
    public LinkerScriptCategory(ProjectModel2.ProjectTarget target, ProjectModel2.ProjectTarget scriptOwner, FrameworkKinds.CMakeProjectData data)
        : base(new SourceFileCategory { FilterName = "Linker Scripts" }, target)
    {
        // The item keeps the script, the project base directory and scriptOwner, which can be a
        // different target from the one the category is shown under.
        if (data.LinkerScript != null)
            Items.Add(new LinkerScriptItem(data.LinkerScript, data.BaseDirectory, scriptOwner));
    }
}
