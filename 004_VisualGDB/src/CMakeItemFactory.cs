/// <summary>
/// Picks a request handler per target: STATIC_LIBRARY project targets get StaticLibraryHandler,
/// file sources get FileHandler, and everything else goes to the base factory.
/// </summary>
internal class CMakeItemFactory : ItemFactory
{
	public override IRequestHandler CreateItem(CMakeProject project, IRequestTarget target)
	{
		// Runs before any target check, so a project of another type throws InvalidCastException
		// for every target.
		NRFConnectCMakeProject request = (NRFConnectCMakeProject)(object)project;
		ProjectModel2.ProjectTarget entry = target as ProjectModel2.ProjectTarget;

		if (entry != null)
		{
			if (entry.p.type == "STATIC_LIBRARY")
				return new StaticLibraryHandler(request, entry, false);
		}
		else
		{
			FileSource source = target as FileSource;
			if (source != null)
				return new FileHandler(request, source);
		}

		return base.CreateItem(project, target);
	}
}
