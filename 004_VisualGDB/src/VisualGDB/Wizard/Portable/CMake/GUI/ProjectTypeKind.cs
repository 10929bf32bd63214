namespace VisualGDB.Wizard.Portable.CMake.GUI
{
	/// <summary>
	/// The kinds of project that the project type page (PortableProjectTypePage) offers.
	/// </summary>
	public static class ProjectTypeKind
	{
		public enum NewProjectType
		{
			Executable,
			StaticLibrary,
			UnitTest,
		}
	}
}
