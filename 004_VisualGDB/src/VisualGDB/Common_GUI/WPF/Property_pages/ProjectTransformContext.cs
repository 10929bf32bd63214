namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The project that a one-way transform changes, as the project properties edit it.
	/// </summary>
	public class ProjectTransformContext
	{
		public IProjectDescriptor Project;
	}
}
