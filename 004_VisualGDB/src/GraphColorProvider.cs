using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// Hands out the colors of plotted graphs in the order of the configured list, starting over once
/// the list is used up.
/// </summary>
public class GraphColorProvider
{
	int _Next;

	public List<Color> Colors { get; set; } = new List<Color>();

	public void Reset()
	{
		_Next = 0;
	}

	/// <summary>
	/// Black when no colors are configured.
	/// </summary>
	public Color NextColor()
	{
		if (Colors == null || Colors.Count == 0)
			return Color.Black;
		return Colors[_Next++ % Colors.Count];
	}
}
