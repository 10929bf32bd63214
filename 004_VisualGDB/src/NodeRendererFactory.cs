/// <summary>
/// Chooses a node for a project item when the project is a PicoSDKProjectSubsystem, testing the
/// item as a config, a group node and a target in that order, and otherwise defers to the base
/// factory.
/// </summary>
internal class NodeRendererFactory : ProjectItemFactory {
    public override AnalysisResult CreateItem(CMakeProject project, IIdentifiable item) {
        PicoSDKProjectSubsystem subsystem = project as PicoSDKProjectSubsystem;
        if (subsystem != null) {
            ProjectModel2.CMakeConfig config = item as ProjectModel2.CMakeConfig;
            // A config that fails the SDK check continues on to the later type tests.
            if (config != null && PicoSDKProjectSubsystem.IsPicoSdkProject(config)) {
                return new SdkFolderNode(subsystem, config);
            }

            SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.GroupNode group = item as SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.GroupNode;
            if (group != null) {
                // This node receives the plain project and this factory rather than the cast
                // subsystem.
                return new PicoSdkFolderNode(project, group, this);
            }

            ProjectModel2.ProjectTarget target = item as ProjectModel2.ProjectTarget;
            if (target != null) {
                return new ProjectFolderNode(subsystem, target);
            }
        }
        // Reached for any other project type, and for items matching none of the three tests.
        return base.CreateItem(project, item);
    }
}
