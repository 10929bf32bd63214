/*
 * Builds GlyphRuns for text in a control's font, with each character's advance width rounded to
 * whole units, and caches the widths of "M" and a space. When any character is missing from the
 * font, the whole string is rendered by a fallback factory. That factory is created on first need
 * with the system message font at the same size. A fallback factory never falls back again. It
 * uses '?' for missing characters, and when '?' is missing too, the character keeps glyph index 0
 * and width 0.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PortableGlyphFactory
	{
		private readonly double _FontSize;
		public readonly int LineHeight;
		private System.Windows.Media.GlyphTypeface _GlyphTypeface;
		private PortableGlyphFactory _FallbackFactory;
		private readonly bool _AllowFallback;
		public PortableGlyphFactory(PortableSimpleControl control)
		{
			var typeface = new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch);
			// TryGetGlyphTypeface can fail, for example for composite fonts, and then construction
			// throws.
			if (!typeface.TryGetGlyphTypeface(out _GlyphTypeface))
				throw new Exception("Failed to get GlyphTypeface");
			_FontSize = control.FontSize;
			// Height is relative to the em size. Example: size 12 and Height 1.17 give 14.04,
			// rounded to 14.
			LineHeight = (int)Math.Round(_FontSize * _GlyphTypeface.Height);
			_AllowFallback = true;
		}

		private PortableGlyphFactory(FontFamily fontFamily, double size)
		{
			var typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
			if (!typeface.TryGetGlyphTypeface(out _GlyphTypeface))
				throw new Exception("Failed to get GlyphTypeface");
			_FontSize = size;
			LineHeight = (int)Math.Round(_FontSize * _GlyphTypeface.Height);
			// Only a factory built from a control may fall back, so a chain of fallbacks cannot
			// form.
			_AllowFallback = false;
		}

		public GlyphRun CreateGlyphRun(string text, out double[] widths)
		{
			ushort[] indices = new ushort[text.Length];
			widths = new double[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				if(!_GlyphTypeface.CharacterToGlyphMap.TryGetValue(text[i], out var glyphIndex))
				{
					if(_AllowFallback)
					{
						if (_FallbackFactory == null)
							_FallbackFactory = new PortableGlyphFactory(SystemFonts.MessageFontFamily, _FontSize);
						// The whole run, with its widths, comes from the fallback, so one run
						// never mixes two typefaces.
						return _FallbackFactory.CreateGlyphRun(text, out widths);
					}
					else if(!_GlyphTypeface.CharacterToGlyphMap.TryGetValue('?', out glyphIndex))
						continue;
				}
				indices[i] = glyphIndex;
				// AdvanceWidths are em-relative. Example: 0.6 at size 12 gives 7.2, stored as 7.
				widths[i] = Math.Round(_GlyphTypeface.AdvanceWidths[glyphIndex] * _FontSize);
			}
			// The baseline origin sits at the rounded baseline distance, so y = 0 is the top of
			// the line.
			var baseline = Math.Round(_GlyphTypeface.Baseline * _FontSize);
			return new GlyphRun(_GlyphTypeface, 0, isSideways: false, renderingEmSize: _FontSize, glyphIndices: indices, baselineOrigin: new Point(0, baseline), advanceWidths: widths, clusterMap: null, characters: null, deviceFontName: null, caretStops: null, glyphOffsets: null, language: null);
		}

		private double? _EMSize;
		private double? _SpaceSize;

		/// <summary>
		/// Each is computed once, on first access, and then served from the cached value.
		/// </summary>
		public double EMSize => _EMSize ?? (_EMSize = ComputeTextWidth("M")).Value;
		public double SpaceSize => _SpaceSize ?? (_SpaceSize = ComputeTextWidth(" ")).Value;

		double ComputeTextWidth(string text)
		{
			CreateGlyphRun(text, out var items);
			// Only the first character's advance is used. An empty array would give 0.
			return items.FirstOrDefault();
		}
	}
}
