using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// What is left out of a symbol's name where the Code Explorer shows it (the global symbol list
	/// and the outline): the scopes it is nested in (a hierarchical view shows them as parent
	/// nodes), the function arguments and the template arguments.
	/// </summary>
	[Flags]
	public enum NameFormatFlags
	{
		None = 0,
		HideScopes = 1,
		HideFunctionArgs = 2,
		HideTemplateArgs = 4,
	}
}
