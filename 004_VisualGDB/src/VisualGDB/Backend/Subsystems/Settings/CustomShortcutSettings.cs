using System.Collections.Generic;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Settings
{
	/// <summary>
	/// The custom shortcuts of a project (VisualGDBProjectSettings2.CustomShortcuts). After a
	/// shortcut runs a message tells how it went, until the user turns it off
	/// (ShowMessageAfterExecuting).
	/// </summary>
	public class CustomShortcutSettings
	{
		public List<NamedCustomActionList> Shortcuts = new List<NamedCustomActionList>();
		public bool ShowMessageAfterExecuting = true;
	}
}
