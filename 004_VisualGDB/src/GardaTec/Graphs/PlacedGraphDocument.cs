using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dravidor.GUI.Portable.Abstractions;
using GardaTec.Graphs.Backend;

namespace GardaTec.Graphs
{
	/// <summary>
	/// A graph document (its Backend) placed on the screen: a band for each of its timelines,
	/// stacked from top to bottom over a shared X axis, the data bounds of their series, the grid lines of each axis with their labels, the mapping between data and pixels,
	/// and the overlay and selection state that the layers draw. GraphDocumentPresenter computes
	/// the layout on each arrange pass.
	/// </summary>
	public class PlacedGraphDocument
	{
		private readonly List<PlacedBand> _Bands = new List<PlacedBand>();
		private ValueRange _ForcedXRange = new ValueRange(double.NaN, double.NaN);

		public PlacedGraphDocument(TimelineManager backend, IGraphLogger logger = null)
		{
			Backend = backend;
			Logger = logger;
			Overlays = new OverlayModels();
			Selection = new SelectionModel();
			Layout = new DocumentLayout();
			Settings = new DocumentSettings();
			if (backend != null)
				SubscribeWeakly(backend, this);
			Refresh();
		}

		/// <summary>
		/// A backend outlives the documents placed from it (the graph window places a new one each
		/// time another sheet is selected), so it holds them only weakly: the handler drops itself
		/// once its document is gone.
		/// </summary>
		private static void SubscribeWeakly(TimelineManager backend, PlacedGraphDocument document)
		{
			var reference = new WeakReference<PlacedGraphDocument>(document);
			EventHandler handler = null;
			handler = (s, e) =>
			{
				if (reference.TryGetTarget(out var target))
					target.Refresh();
				else
					backend.Changed -= handler;
			};
			backend.Changed += handler;
		}

		public TimelineManager Backend { get; }

		public IGraphLogger Logger { get; }

		/// <summary>
		/// The scales that grid steps are snapped to within each decade.
		/// </summary>
		public int[] PreferredScales { get; set; } = { 1, 2, 5, 10 };

		public PlacedBand[] Bands
		{
			get
			{
				lock (_Bands)
					return _Bands.ToArray();
			}
		}

		public OverlayModels Overlays { get; }
		public SelectionModel Selection { get; }
		public DocumentLayout Layout { get; }
		public DocumentSettings Settings { get; }

		/// <summary>
		/// The X grid lines of the last layout; null until the document has been laid out.
		/// </summary>
		public List<GridLineDefinition> PlacedVerticalGridLines { get; private set; }

		/// <summary>
		/// The width of the widest Y label of all bands, which sets the width of the label column.
		/// </summary>
		public double MaxLabelWidth { get; private set; }

		public event EventHandler<PresentedGraphEventArgs> VisualStateChanged;

		/// <summary>
		/// (NaN, NaN) shows all data; (length, NaN) shows a trailing window of that length; two
		/// finite ends show exactly that range.
		/// </summary>
		public ValueRange ForcedXRange
		{
			get => _ForcedXRange;
			set
			{
				_ForcedXRange = value;
				VisualStateChanged?.Invoke(this, new PresentedGraphEventArgs.ForcedRangeChanged(null));
			}
		}

		/// <summary>
		/// The X bounds of the data of all bands together.
		/// </summary>
		public ValueRange HorizontalDataBounds
		{
			get
			{
				var valid = Bands.Select(b => b.HorizontalDataBounds).Where(r => !r.IsBad).ToArray();
				if (valid.Length == 0)
					return new ValueRange(double.NaN, double.NaN);
				return new ValueRange(valid.Min(r => r.Min), valid.Max(r => r.Max));
			}
		}

		/// <summary>
		/// Takes up the timelines and series of the backend and the X bounds of their data (a band
		/// per timeline, kept for a timeline that stays), and reports new data bounds.
		/// </summary>
		public void Refresh()
		{
			var oldBounds = HorizontalDataBounds;
			lock (_Bands)
			{
				var handles = Backend?.Handles ?? new TimelineManager.TimelineHandle[0];
				var bands = handles.Select(h => _Bands.FirstOrDefault(b => b.Handle == h) ?? new PlacedBand(this, h)).ToList();
				_Bands.Clear();
				_Bands.AddRange(bands);
			}

			foreach (var band in Bands)
				band.HorizontalDataBounds = band.ComputeHorizontalDataBounds();

			var newBounds = HorizontalDataBounds;
			if (!newBounds.Min.Equals(oldBounds.Min) || !newBounds.Max.Equals(oldBounds.Max))
				VisualStateChanged?.Invoke(this, new PresentedGraphEventArgs.DataBoundsChanged());
		}

		/// <summary>
		/// The X range that is shown. Example: a trailing window of 10 over data from 0 to 100
		/// shows 90..100; a zoomed selection dragged right to left is put in order.
		/// </summary>
		public ValueRange ComputeDisplayedXRange()
		{
			var forced = _ForcedXRange;
			if (!double.IsNaN(forced.Min) && !double.IsNaN(forced.Max))
				return new ValueRange(Math.Min(forced.Min, forced.Max), Math.Max(forced.Min, forced.Max));

			var data = HorizontalDataBounds;
			if (!double.IsNaN(forced.Min) && !data.IsBad)
				return new ValueRange(data.Max - forced.Min, data.Max);
			return data;
		}

		/// <summary>
		/// Label text of a grid line: the value with the given number of decimal places.
		/// </summary>
		public string FormatGridLabel(double value, int decimalPlaces, PlacedBand bandIfY = null, double gridSpan = 0)
		{
			// The time formatter gets the step between two grid lines: the shown span divided by
			// the number of steps (or, without one, by the lines of the last layout).
			var span = bandIfY != null ? bandIfY.DisplayedYRange.Span : Layout.DisplayedXRange.Span;
			if (gridSpan <= 0)
				gridSpan = Math.Max(1, (bandIfY != null ? bandIfY.GridLines.Count : PlacedVerticalGridLines?.Count ?? 0) - 1);
			var text = Backend?.Formatter?.FormatTime(new GridLabelFormattingRequest(value, decimalPlaces, bandIfY != null, span / gridSpan));
			return text ?? value.ToString("f" + Math.Max(0, Math.Min(15, decimalPlaces)));
		}

		/// <summary>
		/// Lays the document out in a control of the given size: the bands share the graph height
		/// equally, each gets its Y grid lines, the widest Y label sets the label column, and the X
		/// grid lines fill the rest of the width.
		/// </summary>
		internal void ComputeLayout(PortableGlyphFactory glyphFactory, GraphPresenterTheme theme, Size size)
		{
			var spacing = theme?.GridSpacing > 0 ? theme.GridSpacing : 50;
			var bands = Bands;
			Layout.DisplayedXRange = ComputeDisplayedXRange();

			// The band heights do not depend on the label column, so they are computed first.
			var provisional = new GraphPaddings(glyphFactory, theme, size.Width, size.Height, 0);
			double bandHeight = bands.Length == 0 ? 0 : Math.Max(0, provisional.TotalGraphBottom) / bands.Length;
			double maxLabelWidth = 0;

			for (int i = 0; i < bands.Length; i++)
			{
				var band = bands[i];
				band.Top = i * bandHeight;
				band.Height = bandHeight;
				band.VerticalDataBounds = band.ComputeVerticalDataBounds(Layout.DisplayedXRange);
				band.DisplayedYRange = band.ForcedYRange.IsBad ? band.VerticalDataBounds : band.ForcedYRange;
				band.GridLines = provisional.ComputeAdvancedGridLines(this, band.DisplayedYRange, bandHeight, spacing, band, out int yPlaces) ?? new List<GridLineDefinition>();
				band.BandLayout.SuggestedYDecimalPlaces = yPlaces;
				foreach (var line in band.GridLines)
					maxLabelWidth = Math.Max(maxLabelWidth, line.Width);
			}

			MaxLabelWidth = maxLabelWidth;
			var paddings = new GraphPaddings(glyphFactory, theme, size.Width, size.Height, maxLabelWidth);
			Layout.GraphArea = new Rect(paddings.GraphAreaX, 0, Math.Max(0, paddings.GraphAreaWidth), Math.Max(0, paddings.TotalGraphBottom));
			Layout.LabelY = paddings.LabelY;
			PlacedVerticalGridLines = paddings.ComputeAdvancedGridLines(this, Layout.DisplayedXRange, paddings.GraphAreaWidth, spacing, null, out int xPlaces) ?? new List<GridLineDefinition>();
			Layout.SuggestedXDecimalPlaces = xPlaces;
		}

		/// <summary>
		/// Pixel X of a data X; NaN while the X range is empty.
		/// </summary>
		public double XToVisual(double x)
		{
			var range = Layout.DisplayedXRange;
			if (range.IsBad || range.Span == 0)
				return double.NaN;
			return Layout.GraphArea.Left + (x - range.Min) / range.Span * Layout.GraphArea.Width;
		}

		public double VisualToX(double visualX)
		{
			var range = Layout.DisplayedXRange;
			if (range.IsBad || Layout.GraphArea.Width <= 0)
				return double.NaN;
			return range.Min + (visualX - Layout.GraphArea.Left) / Layout.GraphArea.Width * range.Span;
		}

		/// <summary>
		/// The band whose slice of the graph area holds the pixel Y, or null.
		/// </summary>
		public PlacedBand FindBandAt(double visualY) => Bands.FirstOrDefault(b => visualY >= b.Top && visualY < b.Top + b.Height);

		/// <summary>
		/// The point under a pixel position, with its data coordinates in the band under it.
		/// </summary>
		public PlacedPoint HitTest(Point position)
		{
			var band = FindBandAt(position.Y);
			return new PlacedPoint(position, VisualToX(position.X), band?.VisualToY(position.Y) ?? double.NaN, band);
		}

		internal void OnBandForcedRangeChanged(PlacedBand band)
		{
			VisualStateChanged?.Invoke(this, new PresentedGraphEventArgs.ForcedRangeChanged(band));
		}

		/// <summary>
		/// One band of the document: a horizontal slice with its own Y axis, showing the series of
		/// one timeline.
		/// </summary>
		public class PlacedBand
		{
			private readonly PlacedGraphDocument _Document;
			private ValueRange _ForcedYRange = new ValueRange(double.NaN, double.NaN);

			public readonly TimelineManager.TimelineHandle Handle;

			internal PlacedBand(PlacedGraphDocument document, TimelineManager.TimelineHandle handle)
			{
				_Document = document;
				Handle = handle;
			}

			public TimelineManager.AttachedSeries[] Series => Handle?.Series ?? new TimelineManager.AttachedSeries[0];

			/// <summary>
			/// From the first to the last valid X of all series (the series are in X order).
			/// </summary>
			internal ValueRange ComputeHorizontalDataBounds()
			{
				double min = double.NaN, max = double.NaN;
				foreach (var series in Series)
				{
					var data = series.Data;
					if (data == null)
						continue;
					int first = data.FindNearestValidIndex(-1, 1, out var firstX);
					int last = data.FindNearestValidIndex(data.Length, -1, out var lastX);
					if (first < 0 || last < 0)
						continue;
					min = double.IsNaN(min) ? firstX : Math.Min(min, firstX);
					max = double.IsNaN(max) ? lastX : Math.Max(max, lastX);
				}
				return new ValueRange(min, max);
			}

			/// <summary>
			/// The Y bounds of the series within the shown X range. A series that stays at one
			/// value there gets a range of one unit around it, so its line is still shown.
			/// </summary>
			internal ValueRange ComputeVerticalDataBounds(ValueRange xRange)
			{
				if (xRange.IsBad)
					return new ValueRange(double.NaN, double.NaN);
				double min = double.NaN, max = double.NaN;
				foreach (var series in Series)
				{
					var data = series.Data;
					if (data == null || data.Length == 0)
						continue;
					var range = data.GetValueRange(xRange);
					if (range == null)
					{
						int index = Math.Max(0, data.FindLastIndexBelow(xRange.Max));
						double y = data.GetY(index);
						if (double.IsNaN(y))
							continue;
						range = new ValueRange(y - 0.5, y + 0.5);
					}
					min = double.IsNaN(min) ? range.Value.Min : Math.Min(min, range.Value.Min);
					max = double.IsNaN(max) ? range.Value.Max : Math.Max(max, range.Value.Max);
				}
				return new ValueRange(min, max);
			}

			public BandLayoutInfo BandLayout { get; } = new BandLayoutInfo();

			/// <summary>
			/// (NaN, NaN) scales the band to its data.
			/// </summary>
			public ValueRange ForcedYRange
			{
				get => _ForcedYRange;
				set
				{
					_ForcedYRange = value;
					_Document.OnBandForcedRangeChanged(this);
				}
			}

			public ValueRange VerticalDataBounds { get; internal set; } = new ValueRange(double.NaN, double.NaN);
			public ValueRange HorizontalDataBounds { get; internal set; } = new ValueRange(double.NaN, double.NaN);

			public double Top { get; internal set; }
			public double Height { get; internal set; }
			public ValueRange DisplayedYRange { get; internal set; }
			public List<GridLineDefinition> GridLines { get; internal set; } = new List<GridLineDefinition>();

			/// <summary>
			/// Pixel Y of a data Y; larger values are higher up. NaN while the Y range is empty.
			/// </summary>
			public double YToVisual(double y)
			{
				var range = DisplayedYRange;
				if (range.IsBad || range.Span == 0)
					return double.NaN;
				return Top + Height - (y - range.Min) / range.Span * Height;
			}

			public double VisualToY(double visualY)
			{
				var range = DisplayedYRange;
				if (range.IsBad || Height <= 0)
					return double.NaN;
				return range.Min + (Top + Height - visualY) / Height * range.Span;
			}
		}

		public class BandLayoutInfo
		{
			public int SuggestedYDecimalPlaces;
		}

		public class DocumentLayout
		{
			public int SuggestedXDecimalPlaces;
			public Rect GraphArea;
			public double LabelY;
			public ValueRange DisplayedXRange = new ValueRange(double.NaN, double.NaN);
		}

		public class DocumentSettings
		{
			public bool SuspendGraphUpdates;
		}

		/// <summary>
		/// A point of the graph: where it is on the screen and what it is in the data.
		/// </summary>
		public class PlacedPoint
		{
			public readonly Point VisualPosition;
			public readonly double DataX;
			public readonly double DataY;
			public readonly PlacedBand Band;

			public PlacedPoint(Point visualPosition, double dataX, double dataY, PlacedBand band)
			{
				VisualPosition = visualPosition;
				DataX = dataX;
				DataY = dataY;
				Band = band;
			}
		}

		/// <summary>
		/// The hover crosshair and the highlighted data point, drawn by GraphOverlayLayer.
		/// </summary>
		public class OverlayModels
		{
			public PlacedPoint GuidelinesPosition;
			public PlacedPoint HighlightedPointPosition;
		}

		/// <summary>
		/// The X range selected by dragging, shaded by GraphUnderlayLayer.
		/// </summary>
		public class SelectionModel
		{
			public PlacedPoint SelectionStart;
			public PlacedPoint SelectionEnd;
		}

		/// <summary>
		/// A grid line at a data value, with the text of its label and the label's width in pixels.
		/// </summary>
		public class GridLineDefinition
		{
			public readonly double Value;
			public readonly string Text;
			public readonly double Width;

			public GridLineDefinition(PortableGlyphFactory glyphFactory, double value, string text)
			{
				Value = value;
				Text = text;
				if (glyphFactory != null && !string.IsNullOrEmpty(text))
					Width = MeasureText(glyphFactory, text);
			}

			static double MeasureText(PortableGlyphFactory glyphFactory, string text)
			{
				glyphFactory.CreateGlyphRun(text, out var widths);
				return widths.Sum();
			}
		}
	}
}
