using System.Collections.Generic;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// A custom shortcut: a named list of custom actions that the user runs from the shortcut menu.
	/// With RunInBackground set the list runs on a thread of its own, without the progress window.
	/// </summary>
	public class NamedCustomActionList
	{
		public string Name;
		public List<CustomActionBase> List = new List<CustomActionBase>();
		public bool RunInBackground;

		/// <summary>
		/// The name shown in the shortcut menu; an unnamed list is shown by its first action.
		/// </summary>
		public string GetName()
		{
			if (!string.IsNullOrEmpty(Name))
				return Name;
			if (List != null && List.Count > 0 && List[0] != null)
				return List[0].ToString();
			return "(empty shortcut)";
		}
	}
}
