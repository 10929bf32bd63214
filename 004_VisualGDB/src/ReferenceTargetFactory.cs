/// <summary>
/// Picks the target type for a reference request: a library item with type "STATIC_LIBRARY" becomes
/// a static library target, project and assembly references get their own targets, and any other
/// request goes to the base factory.
/// </summary>
internal class ReferenceTargetFactory : TargetFactory
{
    public override ResolvedTarget CreateTarget(ResolveContext ctx, ReferenceRequest request)
    {
        // The cast requires ctx to be a ProjectContext, even for requests the base factory
        // handles.
        ProjectContext proj = (ProjectContext)ctx;

        LibraryItem lib = request as LibraryItem;

        if (lib == null)
        {
            ProjectReference projRef = request as ProjectReference;
            if (projRef != null)
                return new ProjectReferenceTarget(proj, projRef);

            AssemblyReference asmRef = request as AssemblyReference;
            if (asmRef != null)
                return new AssemblyReferenceTarget(ctx, this, asmRef);
        }
        else
        {
            // Library items of any other type skip both checks and reach the base factory.
            if (lib.Descriptor.type == "STATIC_LIBRARY")
                return new StaticLibraryTarget(proj, lib, false);
        }

        return base.CreateTarget(ctx, request);
    }
}
