/*
 * Immutable description of one colourable display item: its name, group, foreground and background
 * styles, colours, font flags, and an optional description and tooltip.
 */
using System.Drawing;

public struct ColorableItem
{
	public readonly string DisplayName;
	public readonly string Group;
	public readonly ColorStyle ForegroundStyle;
	public readonly ColorStyle BackgroundStyle;
	public readonly Color ForeColor;
	public readonly Color BackColor;
	public readonly FontFlags FontStyle;
	public readonly string Description;
	public readonly string Tooltip;

	public ColorableItem(string displayName, string group, ColorStyle foregroundStyle, ColorStyle backgroundStyle, Color foreColor, Color backColor, FontFlags fontStyle, string description = null, string tooltip = null, string reserved = null)
	{
		DisplayName = displayName;
		Group = group;
		ForegroundStyle = foregroundStyle;
		BackgroundStyle = backgroundStyle;
		ForeColor = foreColor;
		BackColor = backColor;
		FontStyle = fontStyle;
		Description = description;
		Tooltip = tooltip;
	}

	/// <summary>
	/// Short form for items named once: the name fills both DisplayName and Group, the colours are
	/// Color.Empty, the font flags are None and there is no tooltip.
	/// </summary>
	public ColorableItem(string name, ColorStyle foregroundStyle, ColorStyle backgroundStyle, string description = null, string reserved = null)
	{
		DisplayName = Group = name;
		ForegroundStyle = foregroundStyle;
		BackgroundStyle = backgroundStyle;
		ForeColor = Color.Empty;
		BackColor = Color.Empty;
		FontStyle = FontFlags.None;
		Description = description;
		Tooltip = null;
	}
}
