/*
 * Draws a left-edge side bar of fold toggles for collapsible regions, and clicking a toggle
 * collapses or expands its region. After each layout pass, OnLayoutPassCompleted keeps only the
 * rendered lines where regions start or end, sorts them by top edge and works out whether regions
 * continue above or below the visible lines. OnRender walks that array downward, drawing a chevron
 * where a region starts, a short tick where one ends, and a vertical connector while regions stay
 * open. The mouse handlers keep the last pointer position, so the hovered toggle is recomputed
 * both when the pointer moves and after every re-layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;
using Dravidor.GUI.Portable.Abstractions;
using System.Text;

namespace GardaTec.Editor.SideBars
{
	public class CollapsibleRegionBar : PortableSimpleControlWithChildren, IAdvancedEditorBar, IMultiLineEditorUIElement
	{
		private readonly AdvancedEditorPresenter _Editor;
		private double _DesiredWidth;
		private StaticContentLayer _ContentLayer = new StaticContentLayer();
		/// <summary>
		/// Holds only lines with region starts or ends, sorted by top edge; OnRender and
		/// hit-testing both rely on that order.
		/// </summary>
		private LineWithRegions[] _OrderedLines = new LineWithRegions[0];
		private ICollapsibleRegion _HoveredRegion;
		private Point _LastMousePosition;
		private bool _HasRegionsBeforeViewport;
		private bool _HasRegionsAfterViewport;

		public FrameworkElement Control => this;

		public PortableDirection Edge => PortableDirection.Left;

		public int Order => 0;

		private struct LineWithRegions
		{
			public Rect FinalRectangle;
			public List<ICollapsibleRegion> RegionsStartingHere;
			public List<ICollapsibleRegion> RegionsEndingHere;

			/// <summary>
			/// When several regions start on one line, only the first is highlighted and toggled.
			/// </summary>
			public ICollapsibleRegion TogglableRegion => RegionsStartingHere?.FirstOrDefault();

			public bool HasRegions => RegionsStartingHere != null || RegionsEndingHere != null;

			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.Append($"[y={FinalRectangle.Top:f0}; ");
				if (!RegionsStartingHere.IsNullOrEmpty())
					sb.Append($"{RegionsStartingHere.Count} regions start here; ");
				if (!RegionsEndingHere.IsNullOrEmpty())
					sb.Append($"{RegionsEndingHere.Count} regions end here;");
				return sb.ToString();
			}

			/// <summary>
			/// Primary tokens mark region starts and Secondary tokens mark region ends; each list
			/// stays null when empty, so a null check means "none here".
			/// </summary>
			public LineWithRegions(ILineLayoutSummary line)
			{
				FinalRectangle = line.InlineRectangleRelativeToTextArea;

				RegionsEndingHere = RegionsStartingHere = null;
				foreach (AnnotationEntry a in ((line.Line as EditorLine)?.GetTokens()).EnsureNotNull())
				{
					if (a.Value is ICollapsibleRegion region)
					{
						if (a.EventType == ItemKind.Primary)
							(RegionsStartingHere ?? (RegionsStartingHere = new List<ICollapsibleRegion>())).Add(region);
						else if (a.EventType == ItemKind.Secondary)
							(RegionsEndingHere ?? (RegionsEndingHere = new List<ICollapsibleRegion>())).Add(region);
					}
				}
			}

			/// <summary>
			/// Compares only the rectangle and whether each list exists, not region identity or
			/// collapsed state, so a toggle alone does not count as a change here.
			/// </summary>
			public static bool AreRecordsInterchangeable(LineWithRegions x, LineWithRegions y)
			{
				if (x.FinalRectangle != y.FinalRectangle)
					return false;
				if ((x.RegionsStartingHere != null) != (y.RegionsStartingHere != null))
					return false;
				if ((x.RegionsEndingHere != null) != (y.RegionsEndingHere != null))
					return false;

				return true;
			}

			public bool ContainsY(double y)
			{
				return y >= FinalRectangle.Top && y < FinalRectangle.Bottom;
			}
		}

		public CollapsibleRegionBar(AdvancedEditorPresenter editor)
		{
			_Editor = editor;
			Children.Add(_ContentLayer);
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// Stores the width for OnRender, e.g. an EM size of 12 with padding 3 gives 12 + 3 * 2
			// = 18.
			return new Size(_DesiredWidth = _Editor.GlyphFactory.EMSize + _Editor.PortableTheme.OutlineBarPadding * 2, availableSize.Height);
		}

		/// <summary>
		/// A collapsed region gets a right-pointing chevron, with the half sizes swapped for the
		/// sideways shape; an expanded region gets a downward one.
		/// </summary>
		private static PathGeometry CreateToggleButtonGlyph(bool isCollapsed, double midX, double midY, double halfWidth, double halfHeight)
		{
			if (isCollapsed)
				return PortableDrawingTools.CreatePolyLinePathGeometry(false, new Point(midX - halfHeight, midY - halfWidth), new Point(midX + halfHeight, midY), new Point(midX - halfHeight, midY + halfWidth));
			else
				return PortableDrawingTools.CreatePolyLinePathGeometry(false, new Point(midX - halfWidth, midY - halfHeight), new Point(midX, midY + halfHeight), new Point(midX + halfWidth, midY - halfHeight));
		}

		protected override void OnRender(DrawingContext ctx)
		{
			ctx.DrawRectangle(_Editor.Background, null, new Rect(0, 0, Bounds.Width, Bounds.Height));

			// lastY is where the next connector segment starts and nextY is where it should end;
			// -1 means unset. Open regions above the view make the connector start near the top.
			double lastY = -1, nextY = -1;

			if (_HasRegionsBeforeViewport)
				lastY = nextY = 1;

			Pen pen = new Pen(_Editor.PortableTheme.OutlineBarForeground, 1);

			// Snapping to a half pixel keeps the 1-unit pen crisp, e.g. width 18 gives 9.5.
			double midX = Math.Round(_DesiredWidth / 2) + 0.5;

			int padding = _Editor.PortableTheme.OutlineBarPadding;

			HashSet<ICollapsibleRegion> openRegions = new HashSet<ICollapsibleRegion>();
			foreach (var line in _OrderedLines.EnsureNotNull())
			{
				var midY = Math.Round(line.FinalRectangle.Top + line.FinalRectangle.Height / 2 + 0.5) - 0.5;

				if (line.RegionsStartingHere != null)
				{
					// The connector reaches down to this glyph only while some region is still
					// open above it.
					if (openRegions.Count > 0)
						nextY = line.FinalRectangle.Top;

					if (lastY >= 0)
					{
						// A connector is drawn only after an earlier glyph or end tick; otherwise
						// the bar stays empty above this glyph.
						if (nextY > lastY)
							ctx.DrawLine(pen, new Point(midX, lastY), new Point(midX, nextY));
						else if (nextY >= 0)
						{
							if (line.FinalRectangle.Top > lastY + 2)
								ctx.DrawLine(pen, new Point(midX, lastY), new Point(midX, line.FinalRectangle.Top));
						}
					}

					bool isCollapsed = line.TogglableRegion?.IsCollapsed == true;
					// For an 18-unit line height, the chevron's half height is Math.Round(3) = 3.
					var glyphGeometry = CreateToggleButtonGlyph(isCollapsed, midX, midY, Math.Round(_DesiredWidth - padding * 2) / 2, Math.Round(line.FinalRectangle.Height / 6));
					if (_HoveredRegion != null && _HoveredRegion == line.TogglableRegion)
						ctx.DrawGeometry(null, new Pen(pen.Brush, 2), glyphGeometry);
					else
						ctx.DrawGeometry(null, pen, glyphGeometry);

					// The connector resumes below this glyph, and any pending end point is
					// cleared.
					lastY = line.FinalRectangle.Bottom; nextY = -1;

					// Collapsed regions are not tracked as open, so no connector runs through
					// their hidden body.
					foreach (var r in line.RegionsStartingHere)
						if (!r.IsCollapsed)
							openRegions.Add(r);
				}

				else if (line.RegionsEndingHere != null)
				{
					// An end with no glyph before it means the region began above the view, so the
					// connector starts at the top.
					if (lastY < 0)
						lastY = 1;
					// The end tick runs right from the connector; nextY sits just below it so a
					// later segment continues from there.
					ctx.DrawLine(pen, new Point(midX + 0.5, midY), new Point(_DesiredWidth - padding, midY));
					nextY = midY + 1;
				}

				// Runs even when regions also start on this line, so that line's closing regions
				// leave the open set too.
				foreach (var r in line.RegionsEndingHere.EnsureNotNull())
					if (!r.IsCollapsed)
						openRegions.Remove(r);
			}

			// Open regions or regions beyond the view stretch the connector to the bar's bottom.
			if (openRegions.Count > 0 || _HasRegionsAfterViewport)
				nextY = this.GetPortableSize().Height;

			if (lastY >= 0 && nextY > lastY)
				ctx.DrawLine(pen, new Point(midX, lastY), new Point(midX, nextY));
		}

		public void OnLayoutPassCompleted(IDocumentLayoutSummary summary)
		{
			var newLines = summary.RenderedLines.Select(l => new LineWithRegions(l)).Where(r => r.HasRegions).OrderBy(r => r.FinalRectangle.Top).ToArray() ?? new LineWithRegions[0];

			HashSet<ICollapsibleRegion> ahead = new HashSet<ICollapsibleRegion>();
			bool hasBefore = false, hasAfter = false;
			ICollapsibleRegion firstStart = null, lastEnd = null;

			// ahead collects regions whose start is visible; an end whose start was never seen
			// means that region began before the view.
			foreach (var line in newLines)
			{
				if (line.RegionsStartingHere != null)
				{
					foreach (var s in line.RegionsStartingHere)
					{
						if (firstStart == null)
							firstStart = s;

						// firstStart and lastEnd record the first and last region met, whether at
						// a start or an end.
						lastEnd = s;
						ahead.Add(s);
					}
				}
				if (line.RegionsEndingHere != null)
				{
					foreach (var e in line.RegionsEndingHere)
					{
						if (firstStart == null)
							firstStart = e;

						lastEnd = e;
						if (!ahead.Remove(e))
							hasBefore = true;
					}
				}
			}

			hasAfter = ahead.Count > 0;

			// If both the first and last regions met are outermost folding markers, both
			// continuation flags are forced on.
			if ((firstStart as MarkerHost.FoldingMarker)?.IsOutermost ?? false)
				if ((lastEnd as MarkerHost.FoldingMarker)?.IsOutermost ?? false)
					hasBefore = hasAfter = true;

			// Redraws only when the lines or the continuation flags change.
			bool needRender = !ArrayComparer.ArraysEqual(newLines, _OrderedLines, LineWithRegions.AreRecordsInterchangeable) || hasBefore != _HasRegionsBeforeViewport || hasAfter != _HasRegionsAfterViewport;

			_OrderedLines = newLines;
			_HasRegionsBeforeViewport = hasBefore;
			_HasRegionsAfterViewport = hasAfter;

			// Lines may have moved under a still pointer, so the hovered region is recomputed.
			ProcessMouseMove();

			if (needRender)
				InvalidateVisual();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			_LastMousePosition = e.GetPosition(this);
			ProcessMouseMove();
		}

		private void ProcessMouseMove()
		{
			ICollapsibleRegion newHoveredRegion = null;
			// default(Point) marks a pointer outside the bar (set in OnMouseLeave), so a pointer
			// exactly at (0,0) is treated the same way.
			if (_LastMousePosition != default(Point))
			{
				foreach (var line in _OrderedLines.EnsureNotNull())
				{
					if (line.ContainsY(_LastMousePosition.Y))
						newHoveredRegion = line.TogglableRegion;
				}
				if (newHoveredRegion != _HoveredRegion)
				{
					_HoveredRegion = newHoveredRegion;
					InvalidateVisual();
				}
			}
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonPressed && _HoveredRegion != null)
			{
				_HoveredRegion.SetIsCollapsedWithNotification(!_HoveredRegion.IsCollapsed, new LineModel.NullSink());
				// Redraws explicitly, because the collapsed state is ignored by the change check
				// in OnLayoutPassCompleted.
				InvalidateVisual();
			}
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			// Clearing the position keeps ProcessMouseMove from reviving the hover after the next
			// layout pass.
			_LastMousePosition = default(Point);
			if (_HoveredRegion != null)
			{
				_HoveredRegion = null;
				InvalidateVisual();
			}
		}
	}
}
