/*
 * Picks a binding by the reference's runtime type: project references, external references and
 * static libraries get their own bindings, and everything else goes to the base resolver.
 */
using System.Runtime.CompilerServices;

internal class BindingResolver : ResolverBase
{
	public override BindingResult Resolve(ProjectItem item, ReferenceItem reference)
	{
		// The item must be a ProjectItemContext, or this cast throws before any reference is
		// checked.
		ProjectItemContext context = (ProjectItemContext)item;
		LibraryReference library = reference as LibraryReference;
		if (library == null)
		{
			ProjectReference projectReference = reference as ProjectReference;
			if (projectReference != null)
			{
				return new ProjectBinding(context, projectReference);
			}
			ExternalReference externalReference = reference as ExternalReference;
			if (externalReference != null)
			{
				return new ExternalBinding(item, this, externalReference);
			}
			return base.Resolve(item, reference);
		}
		if (library.q1.type == "STATIC_LIBRARY")
		{
			return new StaticLibraryBinding(context, library, false);
		}
		// Libraries whose type is not STATIC_LIBRARY fall through to the base resolver.
		return base.Resolve(item, reference);
	}
}
