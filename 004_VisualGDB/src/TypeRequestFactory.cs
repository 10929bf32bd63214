/// <summary>
/// Picks the component that handles requests for a project node by testing the node's runtime type
/// in turn, falling back to the base factory for unrecognised nodes and for libraries that are not
/// static.
/// </summary>
internal class TypeRequestFactory : ComponentFactoryBase
{
    public override ProjectComponent CreateRequestHandler(ProjectContext context, ProjectNode node)
    {
        // The cast throws if the context is not a BuildProjectContext.
        var ctx = (BuildProjectContext)context;
        var library = node as LibraryNode;

        if (library != null)
        {
            if (library.component.type == "STATIC_LIBRARY")
                return new ToolchainComponentStaticLibrary(ctx, library, false);

            return base.CreateRequestHandler(context, node);
        }

        var application = node as ApplicationNode;
        if (application != null)
            return new ApplicationComponent(ctx, application);

        var resource = node as ResourceNode;
        if (resource != null)
            return new ResourceComponent(ctx, resource);

        var imported = node as ImportedNode;
        if (imported != null)
            return ctx.CreateImportedComponent(imported);

        var sourceGroup = node as SourceGroupNode;
        if (sourceGroup != null)
        {
            ExternalTarget target;
            // A null target name, no external project or a name missing from its targets all fall
            // through to an ordinary source group component.
            if (sourceGroup.Definition.TargetName != null && ctx.ExternalProject != null && ctx.ExternalProject.Targets.TryGetValue(sourceGroup.Definition.TargetName, out target))
                return new ExternalSourceGroupComponent(ctx, sourceGroup);

            return new SourceGroupComponent(ctx, sourceGroup, false);
        }

        return base.CreateRequestHandler(context, node);
    }
}
