using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Shows the PlacedGraphDocument of its DataContext: lays it out on each arrange pass, draws
	/// the grid with its labels and the series of each band, takes up new data every
	/// UpdateInterval unless the document's updates are suspended, and stacks the selection underlay, the hover overlay and the
	/// movable legend over it. Moving the mouse updates the crosshair; dragging with the left
	/// button selects an X range.
	/// </summary>
	public class GraphDocumentPresenter : Grid
	{
		private readonly GraphUnderlayLayer _Underlay = new GraphUnderlayLayer();
		private readonly GraphOverlayLayer _Overlay = new GraphOverlayLayer();
		private readonly GraphLegendWrapper _Legend;
		private readonly ItemsControl _LegendItems = new ItemsControl();
		private readonly IDisposable _ThemeHandle;
		private GraphPresenterTheme _Theme;
		private PlacedGraphDocument _Document;
		private PortableGlyphFactory _GlyphFactory;
		private Point _LegendPosition = new Point(-10, 10);
		private bool _Selecting;
		private readonly DispatcherTimer _UpdateTimer;

		private PortableGlyphFactory GlyphFactory => _GlyphFactory ?? (_GlyphFactory = new PortableGlyphFactory(_Underlay));

		public GraphDocumentPresenter()
		{
			ClipToBounds = true;

			_Legend = new GraphLegendWrapper(_LegendItems, this) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
			Children.Add(_Underlay);
			Children.Add(_Overlay);
			Children.Add(_Legend);
			DataContextChanged += (s, e) => SetDocument(e.NewValue as PlacedGraphDocument);
			_ThemeHandle = this.CreateSelfDetachingChunkConsumer<GraphPresenterTheme>(ApplyTheme);
			_UpdateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (s, e) => OnUpdateTimer(), Dispatcher);
			_UpdateTimer.Stop();
			Loaded += (s, e) => _UpdateTimer.Start();
			Unloaded += (s, e) => _UpdateTimer.Stop();
		}

		/// <summary>
		/// How often new samples of the series are taken up.
		/// </summary>
		public TimeSpan UpdateInterval
		{
			get => _UpdateTimer.Interval;
			set => _UpdateTimer.Interval = value;
		}

		private void OnUpdateTimer()
		{
			var document = _Document;
			if (document == null || document.Settings.SuspendGraphUpdates)
				return;
			document.Refresh();
			// Series that came or went without changing the data bounds still change the legend.
			if (_LegendItems.Items.Count != document.Bands.Sum(b => b.Series.Length))
				RebuildLegend();
			InvalidateArrange();
			InvalidateVisual();
		}

		public PlacedGraphDocument Document => _Document;

		/// <summary>
		/// The space between the control's edges and the graph area, as of the last layout.
		/// </summary>
		public Thickness ComputedGraphAreaPadding { get; private set; }

		/// <summary>
		/// A non-negative coordinate is the legend's offset from the left/top edge of the graph
		/// area; a negative one is measured from the right/bottom edge to the legend's far edge.
		/// </summary>
		public Point LegendPosition
		{
			get => _LegendPosition;
			set
			{
				_LegendPosition = value;
				InvalidateArrange();
			}
		}

		public event EventHandler<LegendButtonClickedEventArgs> LegendButtonClicked;
		public event EventHandler<UpdateGraphOverlayModelsEventArgs> UpdateOverlayModels;
		public event EventHandler<ArrangePassCompletedEventArgs> ArrangePassCompleted;

		internal void OnLegendButtonClicked(GraphLegendButtonType buttonType) => LegendButtonClicked?.Invoke(this, new LegendButtonClickedEventArgs(buttonType));

		private void ApplyTheme(GraphPresenterTheme theme)
		{
			_Theme = theme;
			Background = theme.Background;
			_Underlay.ApplyTheme(theme);
			_Overlay.ApplyTheme(theme);
			_Legend.ApplyTheme(theme);
			RebuildLegend();
			InvalidateArrange();
			InvalidateVisual();
		}

		private void SetDocument(PlacedGraphDocument document)
		{
			if (_Document != null)
				_Document.VisualStateChanged -= Document_VisualStateChanged;
			_Document = document;
			if (_Document != null)
				_Document.VisualStateChanged += Document_VisualStateChanged;
			_Underlay.SetDocument(document);
			_Overlay.SetDocument(document);
			RebuildLegend();
			InvalidateArrange();
			InvalidateVisual();
		}

		private void Document_VisualStateChanged(object sender, PresentedGraphEventArgs e)
		{
			// Series may be attached from another thread.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() => Document_VisualStateChanged(sender, e)));
				return;
			}
			RebuildLegend();
			InvalidateArrange();
			InvalidateVisual();
		}

		/// <summary>
		/// The legend lists the series in drawing order, each in its colour, under its name (or
		/// "Series N" when it has none).
		/// </summary>
		private void RebuildLegend()
		{
			_LegendItems.Items.Clear();
			var document = _Document;
			if (document == null || _Theme == null)
				return;
			var colors = SeriesColors;
			int index = 0;
			foreach (var band in document.Bands)
			{
				foreach (var series in band.Series)
				{
					var name = (series.Data as GardaTec.Graphs.Backend.NamedSeries)?.Name ?? "Series " + (index + 1);
					_LegendItems.Items.Add(new TextBlock { Text = "\u25A0 " + name, Foreground = colors[index % colors.Length], Margin = new Thickness(4, 0, 4, 0) });
					index++;
				}
			}
		}

		private Brush[] SeriesColors
		{
			get
			{
				var colors = _Theme.DefaultColors?.AllColors;
				return colors == null || colors.Length == 0 ? new Brush[] { _Theme.Foreground } : colors;
			}
		}

		protected override Size ArrangeOverride(Size arrangeSize)
		{
			if (_Document != null && _Theme != null)
			{
				_Document.ComputeLayout(GlyphFactory, _Theme, arrangeSize);
				var area = _Document.Layout.GraphArea;
				ComputedGraphAreaPadding = new Thickness(area.Left, area.Top, Math.Max(0, arrangeSize.Width - area.Right), Math.Max(0, arrangeSize.Height - area.Bottom));
			}

			var result = base.ArrangeOverride(arrangeSize);

			// The legend is placed by the same sign rule that its drag handler writes.
			var padding = ComputedGraphAreaPadding;
			var sz = _Legend.DesiredSize;
			var graphArea = new Rect(padding.Left, padding.Top, Math.Max(0, arrangeSize.Width - padding.Left - padding.Right), Math.Max(0, arrangeSize.Height - padding.Top - padding.Bottom));
			double x = _LegendPosition.X >= 0 ? graphArea.Left + _LegendPosition.X : graphArea.Right + _LegendPosition.X - sz.Width;
			double y = _LegendPosition.Y >= 0 ? graphArea.Top + _LegendPosition.Y : graphArea.Bottom + _LegendPosition.Y - sz.Height;
			_Legend.Arrange(new Rect(new Point(Math.Max(0, x), Math.Max(0, y)), sz));
			ArrangePassCompleted?.Invoke(this, new ArrangePassCompletedEventArgs(result));
			return result;
		}

		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);
			var document = _Document;
			if (document == null || _Theme == null || document.PlacedVerticalGridLines == null)
				return;

			var area = document.Layout.GraphArea;
			var gridPen = new Pen(_Theme.GridLine, 1);
			var lineHeight = GlyphFactory.LineHeight;

			foreach (var line in document.PlacedVerticalGridLines)
			{
				double x = document.XToVisual(line.Value);
				if (double.IsNaN(x))
					continue;
				dc.DrawVerticalLine(gridPen, x, area.Top, area.Bottom);
				if (!string.IsNullOrEmpty(line.Text))
					dc.DrawGlyphRun(_Theme.Foreground, GlyphFactory.CreateGlyphRun(line.Text, out _), new Point(x - line.Width / 2, document.Layout.LabelY));
			}

			foreach (var band in document.Bands)
			{
				foreach (var line in band.GridLines)
				{
					double y = band.YToVisual(line.Value);
					if (double.IsNaN(y))
						continue;
					dc.DrawHorizontalLine(gridPen, area.Left, area.Right, y);
					// Y labels are right-aligned to the label column.
					if (!string.IsNullOrEmpty(line.Text))
						dc.DrawGlyphRun(_Theme.Foreground, GlyphFactory.CreateGlyphRun(line.Text, out _), new Point(document.MaxLabelWidth - line.Width, y - lineHeight / 2.0));
				}
			}

			DrawSeries(dc, document);
			dc.DrawRectangle(null, new Pen(_Theme.Foreground, 1), area);
		}

		/// <summary>
		/// Each series is a line through its points within the shown X range, from the last point
		/// before it to the first one after it, broken where X or Y is NaN. Series take the theme's
		/// default colours in order.
		/// </summary>
		private void DrawSeries(DrawingContext dc, PlacedGraphDocument document)
		{
			var colors = SeriesColors;
			var xRange = document.Layout.DisplayedXRange;
			if (xRange.IsBad)
				return;

			int colorIndex = 0;
			foreach (var band in document.Bands)
			{
				dc.PushClip(new RectangleGeometry(new Rect(document.Layout.GraphArea.Left, band.Top, document.Layout.GraphArea.Width, band.Height)));
				foreach (var series in band.Series)
				{
					var pen = new Pen(colors[colorIndex++ % colors.Length], 1);
					var data = series.Data;
					if (data == null)
						continue;

					var geometry = new StreamGeometry();
					using (var ctx = geometry.Open())
					{
						bool inFigure = false;
						for (int i = Math.Max(0, data.FindLastIndexBelow(xRange.Min)); i < data.Length; i++)
						{
							double x = data.GetX(i), y = data.GetY(i);
							if (double.IsNaN(x) || double.IsNaN(y))
							{
								inFigure = false;
								continue;
							}
							var point = new Point(document.XToVisual(x), band.YToVisual(y));
							if (double.IsNaN(point.X) || double.IsNaN(point.Y))
								continue;
							if (inFigure)
								ctx.LineTo(point, true, false);
							else
								ctx.BeginFigure(point, false, false);
							inFigure = true;
							if (x > xRange.Max)
								break;
						}
					}
					geometry.Freeze();
					dc.DrawGeometry(null, pen, geometry);
				}
				dc.Pop();
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			var document = _Document;
			if (document == null)
				return;

			var position = e.GetPosition(this);
			var point = document.HitTest(position);
			document.Overlays.GuidelinesPosition = document.Layout.GraphArea.Contains(position) && point.Band != null ? point : null;
			if (_Selecting)
				document.Selection.SelectionEnd = point;

			UpdateOverlayModels?.Invoke(this, new UpdateGraphOverlayModelsEventArgs(document, position));
			_Overlay.InvalidateVisual();
			_Underlay.InvalidateVisual();
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			var document = _Document;
			if (document == null)
				return;

			var position = e.GetPosition(this);
			// A press starts a new selection; a click without a drag leaves none.
			document.Selection.SelectionEnd = null;
			document.Selection.SelectionStart = document.Layout.GraphArea.Contains(position) ? document.HitTest(position) : null;
			_Selecting = document.Selection.SelectionStart != null;
			if (_Selecting)
				CaptureMouse();
			_Underlay.InvalidateVisual();
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if (!_Selecting)
				return;
			_Selecting = false;
			ReleaseMouseCapture();
			var selection = _Document?.Selection;
			if (selection?.SelectionEnd != null && selection.SelectionEnd.VisualPosition.X == selection.SelectionStart.VisualPosition.X)
				selection.SelectionEnd = null;
			_Underlay.InvalidateVisual();
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			if (_Document == null)
				return;
			_Document.Overlays.GuidelinesPosition = null;
			_Overlay.InvalidateVisual();
		}
	}
}
