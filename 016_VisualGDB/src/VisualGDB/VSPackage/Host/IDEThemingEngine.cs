// Host stand-in: the IDE theming engine of the host program, told when the IDE's colours change.
// This host only raises ColorsChanged with the new glyph colour.
using System;
using System.Windows.Media;
using Dravidor.GUI.Portable.Services;

public static class IDEThemingEngine
{
	public static event Action<PortableGUIService, Color> ColorsChanged;

	public static void NotifyColorsChanged(PortableGUIService guiService, Color glyphColor)
	{
		ColorsChanged?.Invoke(guiService, glyphColor);
	}
}
