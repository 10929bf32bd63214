/*
 * Draws a fixed-width bar on the left edge of the editor with one marker per line: either a
 * colored rectangle for the line's Highlight status or, when ShowDiffStatus is set, a small drawn
 * icon for the line's DiffEntry spans. BeginLayoutPass returns a LayoutPass whose
 * CreateLineRelatedElement takes a line context. It reuses the existing presenter when the status
 * matches, and otherwise builds a new one that spans the bar's width and the line's inline area,
 * aimed at the StaticContentLayer child. Diff brushes are looked up from the theming engine and
 * then cached. In diff mode the tooltip shows the text of a line's only DiffEntry.
 */
using System;
using System.Linq;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.Portable.Theming;

using Dravidor.GUI.Portable.Tooltips;
using Dravidor.GUI.Portable.Services;
using MeldeTia.Tools;


namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
	public class LineStatusBar : PortableSimpleControlWithChildren, ILineLevelAdvancedEditorBar, IAdvancedEditorBarWithTooltips
	{
		readonly AdvancedTooltipManager _TooltipManager;

		public System.Windows.FrameworkElement Control
		{
			get { return this; }
		}

		public PortableDirection Edge
		{
			get { return PortableDirection.Left; }
		}

		public int Order
		{
			get { return 0; }
		}

		/// <summary>
		/// Every presenter made by the layout pass is given this layer through ElementDestination.
		/// </summary>
		private StaticContentLayer _ContentLayer = new StaticContentLayer();
		private readonly AdvancedEditorPresenter _Editor;
		private readonly IEnumColorCollection<LineStatus2> _Brushes;
		private readonly GUIServiceLocator _Service;
		/// <summary>
		/// Stays null while the service is unknown, so the lookup is tried again on the next call.
		/// </summary>
		IIndexedColorCollection _CachedDiffBrushes;

		public LineStatusBar(AdvancedEditorPresenter editor, IEnumColorCollection<LineStatus2> brushes)
		{
			_Editor = editor;
			_Brushes = brushes;
			_Service = new GUIServiceLocator(this);
			Children.Add(_ContentLayer);
		}

		protected override Size MeasureOverride(Size availableSize)
		{
			// The width comes from the theme, and the bar takes all the available height.
			return new Size(_Editor.PortableTheme.LineStatusBarWidth, availableSize.Height);
		}

		public IAdvancedEditorElementSource ElementSource
		{
			get { return this; }
		}

		public ILineRelatedElementDestination ElementDestination
		{
			get { return _ContentLayer; }
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			Rect r = new Rect(0, 0, Bounds.Width, Bounds.Height);
			drawingContext.DrawRectangle(_Editor.Background, null, r);
		}

		private IEnumColorCollection<BuildPhase> GetDiffBrushes()
		{
			if(_CachedDiffBrushes != null)
				return _CachedDiffBrushes as IEnumColorCollection<BuildPhase>;

			// If the looked-up collection is not an IEnumColorCollection<BuildPhase>, the cast
			// yields null while the field stays set.
			_CachedDiffBrushes = _Service.ServiceIfKnown?.ThemingEngine.TryLookupBrushesForEnum(typeof(BuildPhase)).SimpleBrushes;
			return _CachedDiffBrushes as IEnumColorCollection<BuildPhase>;
		}

		public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
		{
			return new LayoutPass(this);
		}

		class LayoutPass : IScheduledEditorElementSource
		{
			LineStatusBar _Bar;

			public LayoutPass(LineStatusBar bar)
			{
				_Bar = bar;
			}

			public AdvancedEditorLayoutPass Pass
			{
				get { return AdvancedEditorLayoutPass.AfterInlineElements; }
			}

			public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
			{
				if (_Bar.ShowDiffStatus)
				{
					var diffs = ctx.Line?.GetSpans(true)?.OfType<DiffEntry>();
					// Folds all spans into one status: Idle means none seen yet, the first other
					// type is adopted, and any second different type gives Failed. For example,
					// Running, Running gives Running, while Running, Paused gives Failed.
					BuildPhase status = BuildPhase.Idle;
					foreach(var d in diffs.EnsureNotNull())
					{
						if(d.Type == status)
							continue;
						else if(status == BuildPhase.Idle)
							status = d.Type;	//This is the first change detected
						else
						{
							status = BuildPhase.Failed;
							break;
						}
					}

					// A line with no diff spans gets no marker.
					if(status == BuildPhase.Idle)
						return null;

					DiffStatusPresenter existing = existingPresenter as DiffStatusPresenter;
					// Only the status is compared, so a reused presenter keeps its earlier
					// rectangle.
					if (existing != null && existing.Status == status)
						return existingPresenter;

					var location = ctx.InlineAreaRelativeToLine;
					return new DiffStatusPresenter(
						_Bar.ElementDestination,
						new Rect(0, location.Top, _Bar.GetPortableSize().Width, location.Height),
						status,
						_Bar.GetDiffBrushes());
				}
				else
				{
					LineStatus2 status = ctx.Line.Highlight;
					if (status == LineStatus2.None)
						return null;

					StatusRectanglePresenter existing = existingPresenter as StatusRectanglePresenter;
					if (existing != null && existing.Status == status)
						return existingPresenter;

					// The brush is resolved once, when the presenter is created.
					var brush = _Bar._Brushes.GetBrush(status);
					var loc = ctx.InlineAreaRelativeToLine;
					return new StatusRectanglePresenter(_Bar.ElementDestination, brush,
						new Rect(0, loc.Top, _Bar.GetPortableSize().Width, loc.Height), status);
				}
			}

			/// <summary>
			/// The pass holds no resources, so there is nothing to release.
			/// </summary>
			public void Dispose()
			{
			}

			class StatusRectanglePresenter : RectanglePresenter
			{
				public StatusRectanglePresenter(ILineRelatedElementDestination destination, Brush brush, Rect rect, LineStatus2 status)
					: base(destination, brush, rect)
				{
					this.Status = status;
					this.LayoutKind = LineElementLayoutKind.SideBar;
				}

				public LineStatus2 Status { get; }
			}

			class DiffStatusPresenter : SimpleElementPresenter
			{
				Rect _Rect;
				private readonly IEnumColorCollection<BuildPhase> _DiffBrushes;

				public DiffStatusPresenter(ILineRelatedElementDestination destination, Rect rect, BuildPhase status, IEnumColorCollection<BuildPhase> diffBrushes)
					: base(destination)
				{
					_Rect = rect;

					Status = status;
					_DiffBrushes = diffBrushes;
					LayoutKind = LineElementLayoutKind.SideBar;
				}

				public BuildPhase Status { get; }

				public override Size Measure(Size availableSize)
				{
					// Returns the rectangle's far corner, so the desired size covers it measured
					// from the origin.
					return new Size(_Rect.Right, _Rect.Bottom);
				}

				public override void Render(DrawingContext context)
				{
					// The icon size is the rectangle's width, centred vertically on the line. For
					// example, Top 0, Height 20 and Width 10 give center 10 and middle 5.
					int indent = 2;
					int center = (int)(_Rect.Top + Math.Round(_Rect.Height / 2));
					int middle = (int)(_Rect.Left + Math.Round(_Rect.Width / 2));
					int height = (int)_Rect.Width;
					int thickness = 2;
					// Failed is drawn in the Starting color. A null brush set gives a pen with no
					// brush.
					Pen pen = new Pen(_DiffBrushes?.GetBrush(Status == BuildPhase.Failed ? BuildPhase.Starting : Status), thickness);
					switch (Status)
					{
						// Draws a plus: a full-width horizontal stroke and a vertical stroke one
						// width tall. With the numbers above, the vertical stroke runs from 5 to
						// 15.
						case BuildPhase.Starting:
							context.DrawLine(pen, new Point(_Rect.Left, center), new Point(_Rect.Right, center));
							context.DrawLine(pen, new Point(middle, center - height / 2), new Point(middle, center + height / 2));
							break;
						// Draws a single horizontal minus stroke.
						case BuildPhase.Running:
							context.DrawLine(pen, new Point(_Rect.Left, center), new Point(_Rect.Right, center));
							break;
						// Two strokes from the left edge, inset by 2 from top and bottom, meet at
						// the right-hand centre.
						case BuildPhase.Paused:
							context.DrawLine(pen, new Point(_Rect.Left, _Rect.Top + indent), new Point(_Rect.Right, center));
							context.DrawLine(pen, new Point(_Rect.Left, _Rect.Bottom - indent), new Point(_Rect.Right, center));
							break;
						// The mirror of Paused: the strokes meet at the left-hand centre.
						case BuildPhase.Stopped:
							context.DrawLine(pen, new Point(_Rect.Right, _Rect.Top + indent), new Point(_Rect.Left, center));
							context.DrawLine(pen, new Point(_Rect.Right, _Rect.Bottom - indent), new Point(_Rect.Left, center));
							break;

						case BuildPhase.Failed:
							int contextHeight = 2;
							// Centres the plus sign and the context line below it within the
							// height. For example, Height 20 and Width 10 give an offset below Top
							// of (20 - 10 - 2 - 2) / 2 = 3.
							int startPos = (int)_Rect.Top + (int)(_Rect.Height - height - thickness - contextHeight) / 2;
							context.DrawLine(pen, new Point(_Rect.Left, startPos + height / 2), new Point(_Rect.Right, startPos + height / 2));
							context.DrawLine(pen, new Point(middle, startPos), new Point(middle, startPos + height));

							//Color of context
							pen = new Pen(_DiffBrushes?.GetBrush(BuildPhase.Running), thickness);
							// The underline sits contextHeight below the bottom of the plus; with
							// startPos 3 and width 10, it lands at 15.
							context.DrawLine(pen, new Point(_Rect.Left, startPos + height + contextHeight), new Point(_Rect.Right, startPos + height + contextHeight));
							break;
					}
				}
			}
		}

		#region IAdvancedEditorBarWithTooltips implementation

		/// <summary>
		/// Switches the layout pass between Highlight rectangles and diff icons, and turns on
		/// tooltips. The setter triggers no relayout by itself.
		/// </summary>
		public bool ShowDiffStatus { get; set; } = false;

		public void ProvideTooltipContent(ProvideTooltipContentEventArgs e, IInstructionNode matchedLine)
		{
			if(!ShowDiffStatus)  //We don't know what to do with side bar, so we have no tooltips
				return;

			// A tooltip appears only when exactly one DiffEntry is present; zero or several give
			// none.
			var diffs = matchedLine?.GetSpans(true)?.OfType<DiffEntry>()?.ToArray();
			if(diffs == null || diffs.Length != 1)
				return;

			// A null text leaves the tooltip content unset.
			string text = diffs[0].GetText();
			if(text != null)
				e.Content = new TextBlock() { Text = text };
		}

		#endregion
	}
}
