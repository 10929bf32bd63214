namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// A property of a configuration of the project file: its rule (the property page schema of the
	/// project system, such as "Ld" for the linker) and name, and the value that turns it on.
	/// </summary>
	public class ProjectPropertyKey
	{
		public readonly string Rule;
		public readonly string Name;
		public readonly string EnabledValue;

		public ProjectPropertyKey(string rule, string name, string enabledValue)
		{
			Rule = rule;
			Name = name;
			EnabledValue = enabledValue;
		}
	}
}
