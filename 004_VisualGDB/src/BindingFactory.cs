/// <summary>
/// Turns items of a CMake project model into analysis nodes by checking each item's runtime type in
/// turn: static-library targets, resource references and board targets get their own node types,
/// and everything else goes to the base factory.
/// </summary>
internal class BindingFactory : ProjectItemFactory
{
    public override AnalysisResult CreateItem(CMakeProject project, IIdentifiable item)
    {
        // This direct cast throws InvalidCastException for any other project type, even when the
        // item would only reach the base factory.
        NRFConnectCMakeProject nrfProject = (NRFConnectCMakeProject)project;

        ProjectModel2.ProjectTarget target = item as ProjectModel2.ProjectTarget;
        if (target != null)
        {
            if (target.RawModel.type == "STATIC_LIBRARY")
                return new AppComponentTarget(nrfProject, target, false);

            // Executables and other non-static target types keep the default node.
            return base.CreateItem(project, item);
        }

        ResourceReference resource = item as ResourceReference;
        if (resource != null)
            return new TargetGroupNode(nrfProject, resource);

        BoardTarget board = item as BoardTarget;
        if (board != null)
            return new BoardFolderNode(project, this, board);

        return base.CreateItem(project, item);
    }
}
