/// <summary>
/// Chooses a resolver by the request's runtime type: static-library descriptors, project references
/// and package references each get their own resolver, and everything else goes to the base router.
/// The context is cast to ProjectContext before any check, so every call needs one.
/// </summary>
internal class ReferenceResolverFactory : RequestRouterBase
{
    public override ReferenceResolution CreateResolver(BuildContext context, ReferenceRequest request)
    {
        ProjectContext projectContext = (ProjectContext)context;

        LibraryDescriptor library = request as LibraryDescriptor;
        if (library != null)
        {
            if (library.Target.type == "STATIC_LIBRARY")
                return new StaticLibraryResolver(projectContext, library, false);
            return base.CreateResolver(context, request);
        }

        ProjectReference projectReference = request as ProjectReference;
        if (projectReference != null)
            return new ProjectReferenceResolver(projectContext, projectReference);

        PackageReference packageReference = request as PackageReference;
        // Unlike the others, this resolver gets the uncast context and this router.
        if (packageReference != null)
            return new PackageReferenceResolver(context, this, packageReference);

        return base.CreateResolver(context, request);
    }
}
