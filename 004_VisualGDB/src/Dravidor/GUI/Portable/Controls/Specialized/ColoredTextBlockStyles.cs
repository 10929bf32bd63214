/*
 * Per-style font settings for colored text runs, indexed by a style enum's integer value. A null
 * field in a Style keeps the presenter's own setting, and a non-null Font replaces the whole
 * typeface.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public class ColoredTextBlockStyles
	{
		public readonly Type TypeEnum;
		public readonly Style[] Styles;

		public ColoredTextBlockStyles(Type typeEnum, params Style[] styles)
		{
			this.TypeEnum = typeEnum;
			this.Styles = styles;
		}

		public struct Style
		{
			public Typeface Font;
			public double? FontSize;
			public FontWeight? FontWeight;
			public FontStyle? FontStyle;
			public bool IsUnderlined;

			public Style(Typeface font, double fontSize)
			{
				this.Font = font;
				this.FontSize = fontSize;
				this.FontWeight = null;
				this.FontStyle = null;
				this.IsUnderlined = false;
			}
		}
	}
}
