/// <summary>
/// Picks a tree node for each browse item: CMake static-library targets, project references and
/// files get their own node types, while everything else, including other CMake targets, goes to
/// the base factory.
/// </summary>
internal class ProjectNodeFactory : BindingFactoryBase
{
    public override Binding CreateNode(BindableElement a, BrowseSource b)
    {
        // This cast runs before any type check, so it throws if a is not a ProjectContext2, even
        // when b matches no case below.
        ProjectContext2 rc = (ProjectContext2)a;
        CMakeTargetModel.CMakeTarget metadata = b as CMakeTargetModel.CMakeTarget;
        ProjectReferenceItem gs;
        FileItem file;

        if (metadata != null)
        {
            if (metadata.Info.type == "STATIC_LIBRARY")
                return new StaticLibraryNode(rc, metadata, false);
        }
        else if ((gs = b as ProjectReferenceItem) != null)
            return new ProjectReferenceNode(rc, gs);
        else if ((file = b as FileItem) != null)
            return new FileNode2(a, this, file);

        return base.CreateNode(a, b);
    }
}
