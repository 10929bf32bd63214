/*
 * Draws a column of per-line glyphs on the editor's left edge. After each layout pass, the
 * rendered document lines are snapshotted with their vertical extent and the glyph the provider
 * gives for them. The control is repainted only when that snapshot differs from the previous one.
 * Measuring sizes the column from the line height, and rendering resolves each glyph through the
 * GUI service's glyph library at the line's height, then centres it horizontally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;

namespace GardaTec.Editor.SideBars
{
	public class GlyphRenderingSideBar : PortableSimpleControl, IAdvancedEditorBar, IMultiLineEditorUIElement

	{
		readonly AdvancedEditorPresenter _Presenter;
		readonly ILineGlyphProvider _Provider;
		private PortableGUIService _Service;
		private readonly Brush _Foreground;

		public GlyphRenderingSideBar(AdvancedEditorPresenter presenter, ILineGlyphProvider provider, Brush foreground)
		{
			_Presenter = presenter;
			_Provider = provider;
			_Foreground = foreground;
		}

		public FrameworkElement Control => this;

		public PortableDirection Edge => PortableDirection.Left;

		public int Order => 0;

		public void OnLayoutPassCompleted(IDocumentLayoutSummary summary)
		{
			var active = new List<LineContext>();
			foreach (var line in summary.RenderedLines ?? new ILineLayoutSummary[0])
				if (line.Line is DocumentLine sle)
				{
					var glyph = _Provider?.GetLineGlyph(sle);
					active.Add(new LineContext(sle.LineNumber, line.InlineRectangleRelativeToTextArea.Top, line.InlineRectangleRelativeToTextArea.Bottom, glyph));
				}
			// Record-struct equality compares line number, both positions and glyph, so scrolling
			// or a changed glyph triggers a redraw while an identical layout skips it.
			if (!_Lines.SequenceEqual(active))
			{
				_Lines = active.ToArray();
				InvalidateVisual();
			}
		}

		int _DesiredWidth;

		int _Margin, _BaseSize;
		LineContext[] _Lines = new LineContext[0];

		protected override Size MeasureOverride(Size availableSize)
		{
			// Example: a line height of 15 gives a width of 18 after truncation, leaving a
			// 14-pixel glyph box inside 2-pixel margins on each side.
			_DesiredWidth = (int)(_Presenter.GlyphFactory.LineHeight * 1.2);
			_Margin = 2;
			_BaseSize = _DesiredWidth - _Margin * 2;
			return new Size(_DesiredWidth, availableSize.Height);
		}

		protected override void OnRender(DrawingContext ctx)
		{
			base.OnRender(ctx);
			// The service is looked up lazily on the first render and kept once found; until then
			// glyphs resolve to null and nothing is drawn.
			if (_Service == null)
				_Service = PortableGUIService.LocateOnce(this, false);
			foreach (var state in _Lines)
				if (state.Glyph is not null)
				{
					var resolved = _Service?.GlyphLibrary?.ResolveEnum(state.Glyph, new VectorGlyphRequest() { Height = (int)Math.Round(state.YEnd - state.Y) - _Margin });
					if (resolved?.Geometry != null)
						using (ctx.PushTranslateTransform(_Margin + (_BaseSize - resolved.Value.EffectiveSize.Width) / 2, state.Y + _Margin))
							ctx.DrawGeometry(null, new Pen(_Foreground, 1) { LineJoin = resolved.Value.LineJoin }, resolved.Value.Geometry);
				}
		}

		public interface ILineGlyphProvider
		{
			Enum GetLineGlyph(DocumentLine line);
		}

		record struct LineContext(int LineNumber, double Y, double YEnd, Enum Glyph);
	}
}
