using VisualGDB.GUI.Portable.PropertyPages.Debugging;

/// <summary>
/// The property pages that subsystems share: each subsystem's Process calls one of these first and
/// then adds its own pages. Project subsystems share the path mapping page (the project settings'
/// custom source directories), GDB-based debug subsystems the additional GDB commands page.
/// </summary>
internal static class PropertyPageGuard
{
	public static void AddPages(PropertyPageList pages)
	{
		pages.Add(new PathMappingPropertyPage.PathMappingPageProvider());
	}

	public static void AddDebugPages(PropertyPageList pages)
	{
		pages.Add(new AdditionalGDBCommandsPage.Stub());
	}
}
