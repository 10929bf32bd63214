using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Cores;

/// <summary>
/// Stand-in for the Windows Forms graph control of the graph library that the live variables
/// viewer and the CSV graph viewer build on (the library's Series and SamplePoint are in this part;
/// its control is not, and no registry serves it). It holds only the members that their code calls:
/// it keeps the added graphs, computes the data bounds (or the forced ones), maps between data and
/// pixels, raises the mouse events with the data coordinates under the cursor, finds the graph point
/// nearest to the cursor, and draws the graphs as plain lines with the Y grid, the X labels, the
/// legend, the live marker and the range band. All graphs share one Y scale.
/// </summary>
public class GraphView : Control
{
	public delegate void ValueFormatter(object sender, double value, ref string formattedValue);
	public delegate void ViewerMouseEventHandler(GraphView sender, ViewerMouseEventArgs args);

	/// <summary>
	/// One displayed series: its samples, color, line width, name and the caller's tag.
	/// </summary>
	public class GraphHandle
	{
		public readonly Series Series;
		public readonly Color Color;
		public readonly int LineWidth;
		public readonly string Name;
		public object Tag;
		internal readonly LiveWatch2 Hover;

		public GraphHandle(Series series, Color color, int lineWidth, string name)
		{
			Series = series;
			Color = color;
			LineWidth = lineWidth;
			Name = name;
			Hover = new LiveWatch2(this);
		}

		/// <summary>
		/// Finds the last sample at or before x (the first one when x is before all of them); -1
		/// when the series is empty.
		/// </summary>
		public void FindSample(double x, out int index)
		{
			var samples = Series.Samples;
			index = samples.Count == 0 ? -1 : 0;
			for (int i = 0; i < samples.Count && samples[i].X <= x; i++)
				index = i;
		}
	}

	/// <summary>
	/// The text marker that follows the cursor: hidden while Hidden is set, otherwise Text is drawn at
	/// the data point (X, Y) with TextColor, BorderColor and FillColor.
	/// </summary>
	public class LiveOverlay
	{
		public Color TextColor = Color.Black, BorderColor = Color.Black, FillColor = Color.White;
		public bool Hidden = true;
		public string Text;
		public double X, Y;
	}

	/// <summary>
	/// A shaded X range, drawn while Visible is set.
	/// </summary>
	public class BoundsMarker
	{
		public double Left, Right;
		public bool Visible;
	}

	public class GridLineDefinition
	{
		public double Value;
		public string ExplicitLabel;
	}

	public class GridSettingsInfo
	{
		/// <summary>
		/// The wanted distance between grid lines, in pixels.
		/// </summary>
		public double SpacingParameter = 30;
	}

	/// <summary>
	/// Handed to ComputeGridLines: the Y range and plot height; a handler may move the range and set
	/// its own GridLines.
	/// </summary>
	public class GridLineComputation
	{
		public double MinValue, MaxValue;
		public double GraphAreaSizeInPixels;
		public GridSettingsInfo GridSettings = new GridSettingsInfo();
		public GridLineDefinition[] GridLines;
	}

	readonly List<GraphHandle> _Graphs = new List<GraphHandle>();
	readonly List<LiveOverlay> _Overlays = new List<LiveOverlay>();
	readonly List<BoundsMarker> _Markers = new List<BoundsMarker>();
	double _ForcedLeft = double.NaN, _ForcedRight = double.NaN, _ForcedMin = double.NaN, _ForcedMax = double.NaN;
	bool _ForceCustomBounds, _ShowLegend, _AlwaysShowZeroY;
	GridLineDefinition[] _GridLines = new GridLineDefinition[0];
	ViewBounds _DrawnBounds = new ViewBounds(0, 1, 0, 1);

	public event ValueFormatter FormatXValue, FormatYValue;
	public event EventHandler<GridLineComputation> ComputeGridLines;
	public event ViewerMouseEventHandler ViewerMouseDown, ViewerMouseUp, ViewerMouseMove;

	public GraphView()
	{
		DoubleBuffered = true;
		ResizeRedraw = true;
	}

	public bool ShowLegend
	{
		get => _ShowLegend;
		set { _ShowLegend = value; Invalidate(); }
	}

	public bool AlwaysShowZeroY
	{
		get => _AlwaysShowZeroY;
		set { _AlwaysShowZeroY = value; UpdateScaling(); }
	}

	public bool ScaleLineGraphsIndependently { get; set; }
	public bool ShowGraphsInSeparatedBands { get; set; }

	public bool ForceCustomBounds
	{
		get => _ForceCustomBounds;
		set { _ForceCustomBounds = value; UpdateScaling(); }
	}

	public GraphHandle AddGraph(Series series, Color color, int lineWidth, string name)
	{
		var handle = new GraphHandle(series, color, lineWidth, name);
		_Graphs.Add(handle);
		UpdateScaling();
		return handle;
	}

	public void Reset()
	{
		_Graphs.Clear();
		_ForcedLeft = _ForcedRight = _ForcedMin = _ForcedMax = double.NaN;
		_ForceCustomBounds = false;
		UpdateScaling();
	}

	public LiveOverlay AddLiveOverlay()
	{
		var overlay = new LiveOverlay();
		_Overlays.Add(overlay);
		return overlay;
	}

	public BoundsMarker AddBoundsMarker(double left, double right, bool visible)
	{
		var marker = new BoundsMarker { Left = left, Right = right, Visible = visible };
		_Markers.Add(marker);
		return marker;
	}

	/// <summary>
	/// The bounds of all samples; Y includes 0 when AlwaysShowZeroY is set. An empty or flat range
	/// is widened by 1 so that mapping never divides by zero.
	/// </summary>
	public ViewBounds NormalTransformedBounds
	{
		get
		{
			var samples = _Graphs.SelectMany(g => g.Series.Samples).ToList();
			if (samples.Count == 0)
				return new ViewBounds(0, 1, 0, 1);
			double left = samples.Min(p => p.X), right = samples.Max(p => p.X);
			double min = samples.Min(p => p.Y), max = samples.Max(p => p.Y);
			if (_AlwaysShowZeroY)
			{
				min = Math.Min(min, 0);
				max = Math.Max(max, 0);
			}
			if (right <= left)
				right = left + 1;
			if (max <= min)
				max = min + 1;
			return new ViewBounds(left, right, min, max);
		}
	}

	/// <summary>
	/// The bounds shown now: the forced ones while ForceCustomBounds is set (a NaN side keeps the
	/// normal one), otherwise the normal ones.
	/// </summary>
	public ViewBounds TransformedBounds
	{
		get
		{
			var normal = NormalTransformedBounds;
			if (!_ForceCustomBounds)
				return normal;
			double left = double.IsNaN(_ForcedLeft) ? normal.Left : _ForcedLeft;
			double right = double.IsNaN(_ForcedRight) ? normal.Right : _ForcedRight;
			double min = double.IsNaN(_ForcedMin) ? normal.Min : _ForcedMin;
			double max = double.IsNaN(_ForcedMax) ? normal.Max : _ForcedMax;
			if (right <= left)
				right = left + 1;
			if (max <= min)
				max = min + 1;
			return new ViewBounds(left, right, min, max);
		}
	}

	public void ForceNewBounds(double left, double right, double min, double max)
	{
		_ForcedLeft = left;
		_ForcedRight = right;
		_ForcedMin = min;
		_ForcedMax = max;
		ForceCustomBounds = true;
	}

	/// <summary>
	/// Recomputes the Y grid (a ComputeGridLines handler may move the range to preferred numbers)
	/// and redraws.
	/// </summary>
	public void UpdateScaling()
	{
		var bounds = TransformedBounds;
		var plot = PlotArea;
		var args = new GridLineComputation { MinValue = bounds.Min, MaxValue = bounds.Max, GraphAreaSizeInPixels = plot.Height };
		ComputeGridLines?.Invoke(this, args);
		if (args.MaxValue <= args.MinValue)
			args.MaxValue = args.MinValue + 1;
		_DrawnBounds = new ViewBounds(bounds.Left, bounds.Right, args.MinValue, args.MaxValue);
		if (args.GridLines != null)
			_GridLines = args.GridLines;
		else
		{
			int count = Math.Max(1, (int)(plot.Height / args.GridSettings.SpacingParameter));
			_GridLines = Enumerable.Range(0, count + 1).Select(i => new GridLineDefinition { Value = args.MinValue + (args.MaxValue - args.MinValue) * i / count }).ToArray();
		}
		Invalidate();
	}

	Rectangle PlotArea
	{
		get
		{
			int labelHeight = Font.Height + 4;
			return new Rectangle(60, 4, Math.Max(1, ClientSize.Width - 64), Math.Max(1, ClientSize.Height - 8 - labelHeight));
		}
	}

	int MapX(double x) => PlotArea.Left + (int)((x - _DrawnBounds.Left) / _DrawnBounds.Width * PlotArea.Width);
	int MapY(double y) => PlotArea.Bottom - (int)((y - _DrawnBounds.Min) / (_DrawnBounds.Max - _DrawnBounds.Min) * PlotArea.Height);

	public double UnmapX(int x, bool clamp)
	{
		var plot = PlotArea;
		if (clamp)
			x = Math.Max(plot.Left, Math.Min(plot.Right, x));
		return _DrawnBounds.Left + (double)(x - plot.Left) / plot.Width * _DrawnBounds.Width;
	}

	public double UnmapY(int y, bool clamp)
	{
		var plot = PlotArea;
		if (clamp)
			y = Math.Max(plot.Top, Math.Min(plot.Bottom, y));
		return _DrawnBounds.Min + (double)(plot.Bottom - y) / plot.Height * (_DrawnBounds.Max - _DrawnBounds.Min);
	}

	public double UnmapWidth(int width) => (double)width / PlotArea.Width * _DrawnBounds.Width;

	/// <summary>
	/// Finds the graph whose sample at data X x is drawn nearest to pixel row y, and returns its
	/// hover record with that sample; null when no graph has a sample there (or, with visibleOnly,
	/// none inside the shown X range).
	/// </summary>
	public LiveWatch2 FindNearestGraph(double x, int y, bool visibleOnly)
	{
		LiveWatch2 best = null;
		int bestDistance = int.MaxValue;
		foreach (var graph in _Graphs)
		{
			graph.FindSample(x, out int index);
			if (index < 0)
				continue;
			var point = graph.Series.Samples[index];
			if (visibleOnly && (point.X < _DrawnBounds.Left || point.X > _DrawnBounds.Right))
				continue;
			int distance = Math.Abs(MapY(point.Y) - y);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				best = graph.Hover;
				best.Sample = point;
				best.X = point.X;
			}
		}
		return best;
	}

	ViewerMouseEventArgs Translate(MouseEventArgs e) => new ViewerMouseEventArgs(e, UnmapX(e.X, true), UnmapY(e.Y, true));

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		ViewerMouseDown?.Invoke(this, Translate(e));
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		ViewerMouseUp?.Invoke(this, Translate(e));
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		ViewerMouseMove?.Invoke(this, Translate(e));
		Invalidate();
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		UpdateScaling();
	}

	string Format(ValueFormatter formatter, double value)
	{
		string text = value.ToString("g6");
		formatter?.Invoke(this, value, ref text);
		return text;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var g = e.Graphics;
		var plot = PlotArea;
		using (var gridPen = new Pen(Color.FromArgb(60, ForeColor)))
		using (var textBrush = new SolidBrush(ForeColor))
		{
			foreach (var marker in _Markers.Where(m => m.Visible))
				using (var fill = new SolidBrush(Color.FromArgb(40, ForeColor)))
					g.FillRectangle(fill, Math.Min(MapX(marker.Left), MapX(marker.Right)), plot.Top, Math.Abs(MapX(marker.Right) - MapX(marker.Left)), plot.Height);

			foreach (var line in _GridLines)
			{
				int y = MapY(line.Value);
				g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
				g.DrawString(line.ExplicitLabel ?? Format(FormatYValue, line.Value), Font, textBrush, 2, y - Font.Height / 2);
			}

			g.DrawRectangle(gridPen, plot);
			g.DrawString(Format(FormatXValue, _DrawnBounds.Left), Font, textBrush, plot.Left, plot.Bottom + 2);
			string right = Format(FormatXValue, _DrawnBounds.Right);
			g.DrawString(right, Font, textBrush, plot.Right - g.MeasureString(right, Font).Width, plot.Bottom + 2);

			g.SetClip(plot);
			foreach (var graph in _Graphs)
			{
				var points = graph.Series.Samples.Select(p => new Point(MapX(p.X), MapY(p.Y))).ToArray();
				using (var pen = new Pen(graph.Color, graph.LineWidth + (graph.Hover.Status == WatchStatus.e ? 1 : 0)))
				{
					if (points.Length > 1)
						g.DrawLines(pen, points);
					else if (points.Length == 1)
						g.DrawEllipse(pen, points[0].X - 2, points[0].Y - 2, 4, 4);
				}
			}
			g.ResetClip();

			if (_ShowLegend)
			{
				int y = plot.Top + 2;
				foreach (var graph in _Graphs)
				{
					using (var brush = new SolidBrush(graph.Color))
						g.FillRectangle(brush, plot.Right - 120, y + 4, 10, 4);
					g.DrawString(graph.Name, Font, textBrush, plot.Right - 106, y);
					y += Font.Height;
				}
			}

			foreach (var overlay in _Overlays.Where(o => !o.Hidden && o.Text != null))
			{
				int x = MapX(overlay.X);
				g.DrawLine(gridPen, x, plot.Top, x, plot.Bottom);
				var size = g.MeasureString(overlay.Text, Font);
				var box = new RectangleF(Math.Min(x + 4, plot.Right - size.Width), Math.Max(plot.Top, MapY(overlay.Y) - size.Height), size.Width, size.Height);
				using (var fill = new SolidBrush(overlay.FillColor))
				using (var border = new Pen(overlay.BorderColor))
				using (var text = new SolidBrush(overlay.TextColor))
				{
					g.FillRectangle(fill, box);
					g.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
					g.DrawString(overlay.Text, Font, text, box.Location);
				}
			}
		}
	}
}
