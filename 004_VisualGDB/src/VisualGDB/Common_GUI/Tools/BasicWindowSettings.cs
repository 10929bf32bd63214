using System;

namespace VisualGDB.Common_GUI.Tools
{
	/// <summary>
	/// What a window that remembers its place (WindowLocationManager) leaves as it is: with
	/// DontRestoreHeight the window keeps the height of its own layout.
	/// </summary>
	[Flags]
	public enum BasicWindowSettings
	{
		None = 0,
		DontRestoreHeight = 1,
	}
}
