/*
 * Draws the selection band beneath the graph: when the document has both a selection start and an
 * end, it fills a rectangle between their X positions, from the control's top down to the graph
 * area's bottom, with the theme's selection brush. Nothing is drawn until SetDocument and
 * ApplyTheme have both been called, and each call invalidates the visual.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Graphs
{
	public class GraphUnderlayLayer : PortableSimpleControlInvisibleToHitTest
	{
		private GraphPresenterTheme _Theme;
		private PlacedGraphDocument _Document;
		private PortableGlyphFactory _GlyphFactory;
		private PortableGlyphFactory GlyphFactory => _GlyphFactory ?? (_GlyphFactory = new PortableGlyphFactory(this));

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

			var selStart = _Document.Selection.SelectionStart;
			if (selStart != null)
			{
				var selEnd = _Document.Selection.SelectionEnd;
				if (selEnd != null)
				{
					var graphPaddings = new GraphPaddings(GlyphFactory, _Theme, this.GetActualWidth(), this.GetActualHeight(), _Document.MaxLabelWidth);
					double selX = 0, selY = 0, selW = graphPaddings.TotalGraphBottom, selH = graphPaddings.TotalGraphBottom;

					// Either end may lie to the left, so the band spans from the smaller X to the
					// larger.
					double minx = Math.Min(selStart.VisualPosition.X, selEnd.VisualPosition.X), maxx = Math.Max(selStart.VisualPosition.X, selEnd.VisualPosition.X);

					drawingContext.DrawRectangle(_Theme.SelectionFill, null, new Rect(minx, selX, maxx - minx, selH - selY));
				}
			}
		}

		internal void SetDocument(PlacedGraphDocument document)
		{
			_Document = document;
			this.InvalidateVisual();
		}
	}
}
