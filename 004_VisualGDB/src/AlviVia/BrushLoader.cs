/*
 * Builds the colour scheme for memory-viewer style controls. Each token type gets a
 * foreground/background brush pair taken from an optional theme reader, falling back to fixed
 * colours. The plain-text slot and the default selection colours come from the hosting control's
 * own brushes. MakeBrushPair does the per-type lookup, and FromAdvancedControlHost fills the table
 * in fixed slot order.
 */
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.WPF;
using System.Windows.Media;

namespace AlviVia
{
	public static class BrushLoader
	{
		/// <summary>
		/// Uses the reader's colours only when it is present and GetBrushColors returns true. Each
		/// colour is converted on its own, so a null brush for one side falls back to that side's
		/// default without discarding the other.
		/// </summary>
		static ColoredTextBlockBrushes.BrushPair MakeBrushPair(CodeVisualSettingsProvider optionalReader, TextTokenType type, Brush defaultForeground, Brush defaultBackground)
		{
			if (optionalReader != null)
			{
				System.Drawing.Color bg, fg;
				if (optionalReader.GetBrushColors(type, out bg, out fg))
					return new ColoredTextBlockBrushes.BrushPair(WPFTools.MakeBrush(fg, null) ?? defaultForeground, WPFTools.MakeBrush(bg, null) ?? defaultBackground);
			}
			return new ColoredTextBlockBrushes.BrushPair(defaultForeground, defaultBackground);
		}

		/// <summary>
		/// Creates the brush set suitable for the advanced controls (e.g. memory viewer) host
		/// </summary>
		/// <param name="optionalReader">Optional UX theme reader (can be null).</param>
		/// <returns>New ColoredTextBlockBrushes instance or null in case of error</returns>
		public static ColoredTextBlockBrushes FromAdvancedControlHost(System.Windows.Controls.UserControl control, CodeVisualSettingsProvider optionalReader = null)
		{
			try
			{
				var brushes = new ColoredTextBlockBrushes(typeof(TextTokenType), 6);
				// Slot 0 passes a null reader on purpose, so plain text always uses the control's
				// own brushes. With a null control both brushes in this pair are null.
				brushes.BrushesByType[0] = MakeBrushPair(null, TextTokenType.Default, control?.Foreground, control?.Background);
				brushes.BrushesByType[1] = MakeBrushPair(optionalReader, TextTokenType.HighlightedText, Brushes.Black, Brushes.Yellow);
				brushes.BrushesByType[2] = MakeBrushPair(optionalReader, TextTokenType.InvalidDataText, Brushes.Black, Brushes.Red);
				brushes.BrushesByType[3] = MakeBrushPair(optionalReader, TextTokenType.UnmappedMemoryText, Brushes.Black, Brushes.LightGray);
				brushes.BrushesByType[4] = MakeBrushPair(optionalReader, TextTokenType.ZeroLengthFiller, Brushes.Black, Brushes.LightGray);
				brushes.SelectedColors = brushes.BrushesByType[0];

				// Theme selection colours replace the plain-text pair. Where a colour gives no
				// brush, the control's brush is the fallback, but only if it is a SolidColorBrush.
				if (optionalReader != null)
				{
					var selection = optionalReader.GetSelectionColors();
					brushes.SelectedColors = new ColoredTextBlockBrushes.BrushPair(WPFTools.MakeBrush(selection.Foreground, control?.Foreground as SolidColorBrush), WPFTools.MakeBrush(selection.Background, control?.Background as SolidColorBrush));
				}

				return brushes;
			}
			catch
			{
				return null;
			}
		}
	}
}
