namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	/// <summary>
	/// The categories (filters) that the project tree sorts source files into.
	/// </summary>
	public class SourceFileCategories
	{
		public class SourceFileCategory
		{
			public string FilterName;
			public int Priority;
			public string Extensions;
		}
	}
}
