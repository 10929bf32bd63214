namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// One property of an MSBuild rule with the value that the exported configuration gives it.
	/// </summary>
	public class MSBuildProperty
	{
		public string Name;
		public string Value;
	}
}
