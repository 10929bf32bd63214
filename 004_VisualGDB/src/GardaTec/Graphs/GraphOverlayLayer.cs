/*
 * Draws hover feedback on top of the graph: crosshair guide lines through the hovered point, with
 * boxed X and Y value labels on the axes, and a square outline around the highlighted data point.
 * Nothing is drawn until SetDocument and ApplyTheme have supplied both a document and a theme, and
 * each of them invalidates the visual so the next render uses the new state. Layout comes from
 * GraphPaddings, built from the control's current size and the document's MaxLabelWidth.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Converters;

namespace GardaTec.Graphs
{
	public class GraphOverlayLayer : PortableSimpleControlInvisibleToHitTest
	{
		private GraphPresenterTheme _Theme;
		private PlacedGraphDocument _Document;
		private PortableGlyphFactory _GlyphFactory;
		/// <summary>
		/// Created on first use and bound to this control.
		/// </summary>
		private PortableGlyphFactory GlyphFactory => _GlyphFactory ?? (_GlyphFactory = new PortableGlyphFactory(this));

		/// <summary>
		/// Gap in pixels added on every side of a hover label box; the text is drawn inset by the
		/// same amount.
		/// </summary>
		const int HoverGridLabelPadding = 2;

		public void ApplyTheme(GraphPresenterTheme theme)
		{
			_Theme = theme;
			this.InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			if (_Document == null || _Theme == null)
				return;

			// Hover drawing waits until the document has placed its vertical grid lines.
			if (_Document.PlacedVerticalGridLines == null)
				return;

			var graphPaddings = new GraphPaddings(GlyphFactory, _Theme, this.GetActualWidth(), this.GetActualHeight(), _Document.MaxLabelWidth);
			// Label boxes are filled white when the theme has no background.
			var bgBrush = _Theme.Background ?? System.Windows.Media.Brushes.White;


			var hover = _Document.Overlays.GuidelinesPosition;
			if (hover != null)
			{
				var pen = new Pen(_Theme.HoverGuideLine, 1);

				double highlghtedX = hover.VisualPosition.X, highlghtedY = hover.VisualPosition.Y;

				//Draw X text
				Rect xTextRect = default;
				string xtext = _Document.FormatGridLabel(hover.DataX, _Document.Layout.SuggestedXDecimalPlaces);
				var xGlyphRun = GlyphFactory.CreateGlyphRun(xtext, out var xWidths);
				if (xGlyphRun != null)
				{
					var gw = xWidths.Sum();
					var h = graphPaddings.LineHeight;
					// Centres the X label on the guide line in the label row below the graph area;
					// e.g. a width of 30 at x=100 gives 85..115, inflated to 83..117.
					xTextRect = new Rect(highlghtedX - gw / 2, graphPaddings.LabelY, gw, h).Inflated(HoverGridLabelPadding, HoverGridLabelPadding);
				}

				//Draw Y text
				Rect yTextRect = default;
				int placesY = hover.Band.BandLayout.SuggestedYDecimalPlaces;
				string ytext = _Document.FormatGridLabel(hover.DataY, placesY, hover.Band);
				var yGlyphRun = GlyphFactory.CreateGlyphRun(ytext, out var yWidths);
				if (yGlyphRun != null)
				{
					var gw = yWidths.Sum();
					var h = graphPaddings.LineHeight;
					// The Y label is right-aligned against the label column and vertically centred
					// on the guide line.
					var x = graphPaddings.MaxLabelWidth - gw;
					var y = highlghtedY - h / 2;

					yTextRect = new Rect(x, y, gw, h).Inflated(HoverGridLabelPadding, HoverGridLabelPadding);
				}

				// A default Rect means no glyph run was made; the line then runs to the graph
				// bottom, otherwise it stops at the label box's top so it does not cross the
				// label.
				var vertLineBottomY = xTextRect == default ? graphPaddings.TotalGraphBottom : xTextRect.Top;
				drawingContext.DrawVerticalLine(pen, highlghtedX, 0, vertLineBottomY, false);

				// Likewise, the horizontal line starts at the Y label box's right edge, or at the
				// graph area's left edge when there is no label.
				var horizLineX = yTextRect == default ? graphPaddings.GraphAreaX : yTextRect.Right;
				drawingContext.DrawHorizontalLine(pen, horizLineX, graphPaddings.GraphAreaX + graphPaddings.GraphAreaWidth, highlghtedY, false);

				if (xTextRect != default)
				{
					// The box is filled with the background and outlined with the guide pen, and
					// the text is placed inside it, inset by the padding.
					drawingContext.DrawRectangle(bgBrush, pen, xTextRect);
					drawingContext.DrawGlyphRun(_Theme.HoverGuideLine, xGlyphRun, new Point(xTextRect.Left + HoverGridLabelPadding, xTextRect.Top + HoverGridLabelPadding));
				}

				if (yTextRect != default)
				{
					drawingContext.DrawRectangle(bgBrush, pen, yTextRect);
					drawingContext.DrawGlyphRun(_Theme.HoverGuideLine, yGlyphRun, new Point(yTextRect.Left + HoverGridLabelPadding, yTextRect.Top + HoverGridLabelPadding));
				}
			}

			var highlightedPoint = _Document.Overlays.HighlightedPointPosition;
			if (highlightedPoint != null)
			{
				double hlSize = _Theme.SelectedGraphPointSize;
				// A square of side SelectedGraphPointSize centred on the point, outlined but not
				// filled.
				var highlightedRect = new Rect(highlightedPoint.VisualPosition.X - hlSize / 2, highlightedPoint.VisualPosition.Y - hlSize / 2, hlSize, hlSize);
				drawingContext.DrawRectangle(null, new Pen(_Theme.Foreground, 1), highlightedRect);
			}
		}

		internal void SetDocument(PlacedGraphDocument document)
		{
			_Document = document;
			this.InvalidateVisual();
		}
	}
}
