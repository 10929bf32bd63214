using System;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// Converts the values of theme and settings trees from their text form.
	/// </summary>
	public static class TreeValueFormatter
	{
		/// <summary>
		/// Accepts "#RRGGBB", "#AARRGGBB" and the known color names. Returns null for empty or
		/// malformed text instead of throwing.
		/// </summary>
		public static Color? ParseColorValue(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;
			try
			{
				return (Color)ColorConverter.ConvertFromString(value.Trim());
			}
			catch (FormatException)
			{
				return null;
			}
			catch (NotSupportedException)
			{
				return null;
			}
		}
	}
}
