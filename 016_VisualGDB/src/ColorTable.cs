using System.Collections.Generic;
using System.Windows.Media;

/// <summary>
/// The brushes of the changeset review's markers (ChangesetAdornmentProvider.presenterState), made
/// once per kind: translucent greens for added text, amber for replaced text and red for removed
/// text, so the code under them stays readable in light and dark themes.
/// </summary>
public class ColorTable
{
	readonly Dictionary<MarkerKind, Brush> _Brushes = new Dictionary<MarkerKind, Brush>();

	public Brush GetBrush(MarkerKind kind)
	{
		lock (_Brushes)
		{
			if (!_Brushes.TryGetValue(kind, out var brush))
			{
				brush = new SolidColorBrush(GetColor(kind));
				brush.Freeze();
				_Brushes[kind] = brush;
			}
			return brush;
		}
	}

	static Color GetColor(MarkerKind kind)
	{
		switch (kind)
		{
			case MarkerKind.AddedLinesBackground:
				return Color.FromArgb(0x30, 0x30, 0xC0, 0x30);
			case MarkerKind.InsertedTextBackground:
				return Color.FromArgb(0x60, 0x30, 0xC0, 0x30);
			case MarkerKind.ModifiedTextBackground:
				return Color.FromArgb(0x60, 0xE0, 0xA0, 0x20);
			default:
				return Color.FromArgb(0x50, 0xE0, 0x40, 0x40);
		}
	}
}
