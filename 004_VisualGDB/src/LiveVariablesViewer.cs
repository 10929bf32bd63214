using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using SharpGraphLib;
using MeldeTia.Tools;
using GardaTec;
using GardaTec.Graphs;
using VisualGDB.Cores;

class LiveVariablesViewer : ThemableGraphViewer
{
	public class RangeFunction : ObservableBase, ICheckableFunction
	{
		public readonly string ID;

		public bool IsChecked {
			// The ID list is stored as one ';'-separated setting. Padding both sides with ';'
			// stops one ID from matching inside another.
			get { return (";" + AppHost.ActionRunner.Settings.Embedded.LiveVariables.RangeFunctions + ";").Contains(";" + ID + ";"); }
			set {
				// This skips the write when nothing changes, so a repeated set can neither append
				// a duplicate ID nor raise an extra change notification.
				if (IsChecked == value)
					return;
				var ids = AppHost.ActionRunner.Settings.Embedded.LiveVariables.RangeFunctions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				if (value)
					ids = ids.AppendSlow(ID).ToArray();
				else
					ids = ids.Except(new[] { ID }).ToArray();
				AppHost.ActionRunner.Settings.Embedded.LiveVariables.RangeFunctions = String.Join(";", ids);
				OnPropertyChanged("IsChecked");
			}
		}

		private readonly Func<IEnumerable<double>, string> _Func1;
		private readonly Func<IEnumerable<ulong>, string> _Func2;
		private readonly Func<IEnumerable<long>, string> _Func3;

		public RangeFunction(string name, Func<IEnumerable<double>, string> func1, Func<IEnumerable<ulong>, string> func2, Func<IEnumerable<long>, string> func3)
		{
			_Func1 = func1; _Func2 = func2; _Func3 = func3; ID = name;
		}

		public RangeFunction(string name, Func<IEnumerable<double>, double> func1, Func<IEnumerable<ulong>, ulong> func2, Func<IEnumerable<long>, long> func3)
			: this(name, a => FormatValue(func1(a)), a => func2(a).ToString(), a => func3(a).ToString())
		{
		}

		public RangeFunction(string name, Func<IEnumerable<double>, double> func1, Func<IEnumerable<ulong>, double> func2, Func<IEnumerable<long>, double> func3)
			: this(name, a => FormatValue(func1(a)), a => FormatValue(func2(a)), a => FormatValue(func3(a)))
		{
		}

		public override string ToString()
		{
			return ID;
		}

		public string Format(object[] values)
		{
			if (values.IsNullOrEmpty())
				return ID + " = ???";
			string res;
			// The type of the first element picks the overload for the whole set, and every value
			// is converted to that type. Unsigned and other types fall back to the ulong function.
			if (values[0] is double || values[0] is float)
				res = _Func1(values.Select(Convert.ToDouble));
			else if (values[0] is int || values[0] is short || values[0] is long || values[0] is sbyte)
				res = _Func3(values.Select(Convert.ToInt64));
			else
				res = _Func2(values.Select(Convert.ToUInt64));
			return ID + " = " + res;
		}
	}

	ChartHost chartHost;

	public readonly GraphView.LiveOverlay LiveMarker;
	public readonly GraphView.BoundsMarker RangeBand;
	public readonly RangeFunction[] RangeFunctions;

	enum DragMode
	{
		Idle,
		Anchored,
		Tracking,
	}

	DragMode dragMode;

	ViewerMouseEventArgs anchorPoint;
	ViewerMouseEventArgs dragStartPoint;

	Point lastMousePosition;
	LiveWatch2 highlightedWatch;
	string overrideLabel;

	public LiveVariablesViewer(ChartHost host)
	{
		chartHost = host;
		LiveMarker = AddLiveOverlay();
		LiveMarker.TextColor = Color.Black;
		LiveMarker.BorderColor = Color.Black;

		LiveMarker.FillColor = Color.FromArgb(170, Color.LightGreen);

		RangeBand = AddBoundsMarker(0, 0, false);

		ComputeGridLines += (aa, b) =>
		{
			try
			{
				string kw = AppHost.ActionRunner.Settings.Embedded.LiveVariables.ValueScalingAnchors;
				if (String.IsNullOrEmpty(kw))
					return;

				// Any non-integer entry makes int.Parse throw, and the catch below then leaves the
				// default grid lines in place.
				var sb = kw.Split(';').ArraySelect(int.Parse).ToHashSet();
				// 1 and 10 are always among the anchors, so every decade has at least those
				// preferred steps.
				sb.Add(1);
				sb.Add(10);
				int[] magics = sb.ToArray().OrderBy(i => i).ToArray();

				// Fixed or locked bounds must not be widened to preferred numbers.
				if (!boundsOverridden)
					ScaleBoundsPicker.PickPreferredScaleBounds(ref b.MinValue, ref b.MaxValue, magics);

				// The number of lines that fit at the configured pixel spacing sets the raw step.
				// For example, 300 px at 30 px spacing over a range of 0..5 gives a raw step of
				// 0.5 before alignment.
				double maxLines = b.GraphAreaSizeInPixels / b.GridSettings.SpacingParameter;
				double step = (b.MaxValue - b.MinValue) / maxLines;
				step = ScaleBoundsPicker.AlignToPreferredNumber(step, true, magics);

				// A zero step would make the loop below never advance.
				if (step == 0)
					return;
				int decimalDigits;
				if (step >= 1)
					decimalDigits = 0;
				else
					decimalDigits = (int)Math.Ceiling(-Math.Log10(Math.Abs(step)));

				var lines = new List<GridLineDefinition>();
				for (double v = b.MinValue; v < b.MaxValue; v += step)
				{
					lines.Add(new GridLineDefinition()
					{
						Value = v,
						ExplicitLabel = string.Format("{0:f" + decimalDigits + "}", v)
					});

					// This caps the line count if the step is tiny compared to the range. The list
					// is discarded, so the default lines stay.
					if (lines.Count > 1000)
					{
						Diagnostics2.Log.Info(string.Format("Too many grid lines (size={0}, spacing={1}, cnt = {2}, range={3}, step={4})", b.GraphAreaSizeInPixels, b.GridSettings.SpacingParameter, maxLines, b.MaxValue - b.MinValue, step));
						return;
					}
				}
				// The upper bound always gets its own labelled line, since the loop stops before
				// it.
				lines.Add(new GridLineDefinition()
				{
					Value = b.MaxValue,
					ExplicitLabel = string.Format("{0:f" + decimalDigits + "}", b.MaxValue)
				});

				b.GridLines = lines.ToArray();
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to interpret value scaling anchors");
			}
		};
		base.ViewerMouseDown += HandleMouseDown;
		MouseLeave += HandleMouseLeave;
		base.ViewerMouseUp += HandleMouseUp;
		base.ViewerMouseMove += HandleMouseMove;

		RangeFunctions = new[]
		{
			new RangeFunction("min", Enumerable.Min, Enumerable.Min, Enumerable.Min),
			new RangeFunction("max", Enumerable.Max, Enumerable.Max, Enumerable.Max),
			new RangeFunction("average", Enumerable.Average, a => a.Average(x => (long)x), Enumerable.Average),
			new RangeFunction("stddev", Sqrt, a => Sqrt(a.Select(b => (double)b)), a => Sqrt(a.Select(b => (double)b))),
		};
	}

	private static double Square(double a) { return a * a; }

	/// <summary>
	/// This is the population standard deviation (divides by n), not the sample one. An empty
	/// sequence throws from Average.
	/// </summary>
	private static double Sqrt(IEnumerable<double> nums)
	{
		var avg = nums.Average();
		int cnt = nums.Count();
		return Math.Sqrt(nums.Sum(a => Square(a - avg)) / cnt);
	}

	void HandleMouseDown(GraphView sender, ViewerMouseEventArgs args)
	{
		if (args.Button == System.Windows.Forms.MouseButtons.Left)
		{
			// Shift+drag pans the view. A plain click anchors a point so differences can be
			// measured against it.
			if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0)
				BeginDrag(args);
			else
			{
				anchorPoint = args;
				dragMode = DragMode.Anchored;
				DrawMouseMoveInfo(args, args, null);
			}
		}
	}

	void HandleMouseUp(GraphView sender, ViewerMouseEventArgs args)
	{
		// A release that ends a pan changes no state. Any other left release keeps the anchor and,
		// when a range is shown, freezes its end here for Tracking.
		if (args.Button == System.Windows.Forms.MouseButtons.Left && !EndDrag(args))
		{
			dragStartPoint = args;
			if (RangeActive)
				dragMode = DragMode.Tracking;
			else
				dragMode = DragMode.Idle;
		}
	}

	void HandleMouseLeave(object sender, EventArgs args)
	{
		try
		{
			LiveMarker.Hidden = true;
			if (highlightedWatch != null)
			{
				highlightedWatch.Status = WatchStatus.c;
				highlightedWatch = null;
			}
			Invalidate();
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Unhandled exception while handing live variables mouse input");
		}
	}

	void HandleMouseMove(GraphView sender, ViewerMouseEventArgs args)
	{
		UpdateDrag(args);
		lastMousePosition = args?.Location ?? default(Point);
		if (dragMode == DragMode.Tracking)
			DrawMouseMoveInfo(args, dragStartPoint, anchorPoint);
		else if (dragMode == DragMode.Anchored)
			DrawMouseMoveInfo(args, args, anchorPoint);
		else
			DrawMouseMoveInfo(args, args, null);
	}


	public string OverrideLabel
	{
		get { return overrideLabel; }
		set
		{
			overrideLabel = value;
		}
	}

	void DrawMouseMoveInfo(ViewerMouseEventArgs cursor, ViewerMouseEventArgs target, ViewerMouseEventArgs anchor)
	{
		try
		{
			// The override label replaces all value lookup, so the marker shows that text alone.
			if (OverrideLabel != null)
			{
				LiveMarker.Hidden = false;
				LiveMarker.Text = OverrideLabel;
				LiveMarker.X = cursor.DataX;
				LiveMarker.Y = cursor.DataY;
				Invalidate();
				return;
			}
			var v = FindNearestGraph(target.DataX, target.Y, true);
			SamplePoint? taKey = null;
			int ofs;
			if (anchor != null && v != null)
			{
				// This finds the anchor's sample index in the same watch under the cursor. An
				// offset outside the sample list leaves no anchor key.
				v.Graph.FindSample(anchor.DataX, out ofs);
				if (ofs >= 0 && ofs < v.Graph.Series.Samples.Count)
					taKey = v.Graph.Series.Samples[ofs];
			}

			string str = null;

			ValueTimeline man = v?.Graph?.Tag as ValueTimeline;
			if (v != null)
			{
				var cell = man?.LookupValue(v.Sample);
				if (cell != null)
				{
					str = v.Graph.Name;
					var ts = cell.TimeLabel;
					if (ts != null && ts != "")
						str += "\r\n" + ts;
					str += string.Format("\r\nValue: {0}", cell);
					if (taKey != null)
					{
						var baseCell = man?.LookupValue(taKey.Value);
						if (baseCell != null)
						{
							var msec = cell.MillisecondsElapsedFrom(baseCell);
							string dtString;
							// Time differences above 10 seconds are shown in seconds, and shorter
							// ones in milliseconds. A NaN difference omits the time line and the
							// rate.
							if (double.IsNaN(msec))
								dtString = "";
							else if (msec > 10000)
								dtString = string.Format("\nΔt={0:f0} seconds", msec / 1000);
							else
								dtString = string.Format("\nΔt={0:f0} msec", msec);

							var o = baseCell.AsNumber;
							var n = cell.AsNumber;

							string difference;
							// The anchor value's type decides between floating-point and integer
							// subtraction, so fractions are not truncated for float data.
							if (o is double || o is float)
								difference = FormatValue(Convert.ToDouble(n) - Convert.ToDouble(o));
							else
								difference = string.Format("{0}", Convert.ToInt64(n) - Convert.ToInt64(o));

							str = v.Graph.Name + dtString + "\nΔY=" + difference;
							if (!double.IsNaN(msec))
								str += string.Format("\nrate={0:f2}/sec", (Convert.ToDouble(n) - Convert.ToDouble(o)) / msec * 1000);

							object[] rangeValues = null;
							foreach (var f in RangeFunctions)
							{
								if (f.IsChecked)
								{
									// Range values are fetched once, and only when at least one
									// function is checked.
									if (rangeValues == null)
										rangeValues = man?.GetValues(Math.Min(v.X, taKey.Value.X), Math.Max(v.X, taKey.Value.X));
									if (rangeValues == null)
										break;
									str += "\n" + f.Format(rangeValues);
								}
							}
						}
					}
				}
			}

			if (v == null || str == null)
				ResetLiveState();
			else
			{
				if (highlightedWatch != null && highlightedWatch != v)
					highlightedWatch.Status = WatchStatus.c;
				highlightedWatch = v;
				// The watch is marked highlighted only in plain hover mode, not while a range is
				// shown.
				if (taKey == null)
					v.Status = WatchStatus.e;

				LiveMarker.Hidden = false;
				LiveMarker.Text = str;
				LiveMarker.X = cursor.DataX;
				LiveMarker.Y = cursor.DataY;
				if (taKey != null)
				{
					// The band is kept within the visible bounds so it is not drawn off-chart.
					RangeBand.Left = ClampToBounds(Math.Min(taKey.Value.X, v.X));
					RangeBand.Right = ClampToBounds(Math.Max(taKey.Value.X, v.X));
					RangeBand.Visible = RangeActive = true;
				}
				else
					RangeBand.Visible = RangeActive = false;
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Unhandled exception while handing live variables mouse input");
		}
	}

	double ClampToBounds(double value)
	{
		var tb = TransformedBounds;
		value = Math.Max(value, tb.Left);
		value = Math.Min(value, tb.Right);
		return value;
	}

	public bool RangeActive { get; private set; }

	public void ResetLiveState()
	{
		if (highlightedWatch != null)
			highlightedWatch.Status = WatchStatus.c;
		highlightedWatch = null;
		if (LiveMarker != null)
			LiveMarker.Hidden = true;
		RangeBand.Visible = RangeActive = false;
		dragMode = DragMode.Idle;
	}

	double zoomFrom = double.NaN;
	double zoomTo = double.NaN;

	private void UpdateDataRanges()
	{

		// A locked bound wins over an override. A side with neither is NaN, and bounds count as
		// overridden only when both sides are set.
		double range1 = (!lockedMin.HasValue) ? (!overrideMin.HasValue ? double.NaN : overrideMin.GetValueOrDefault()) : lockedMin.GetValueOrDefault();
		double range2 = (!lockedMax.HasValue) ? (!overrideMax.HasValue ? double.NaN : overrideMax.GetValueOrDefault()) : lockedMax.GetValueOrDefault();
		boundsOverridden = !double.IsNaN(range1) && !double.IsNaN(range2);

		if (!double.IsNaN(zoomFrom) && !double.IsNaN(zoomTo))
			ForceNewBounds(zoomFrom, zoomTo, range1, range2);
		else if (boundsOverridden)
			ForceNewBounds(zoomFrom, zoomTo, range1, range2);
		else
			ForceCustomBounds = false;
		// Zooming out is offered only while a zoom window exists.
		chartHost.CanZoomOut = !double.IsNaN(zoomFrom);
	}

	protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs a)
	{
		base.OnMouseWheel(a);
		var tb = TransformedBounds;

		double x = UnmapX(a.X, false);
		// Each wheel notch (delta 120) scales the visible width by 0.9^1.2, about 0.88; negative
		// deltas widen it. The left edge moves toward the cursor so the point under it stays put.
		double zoom = Math.Pow(0.9, a.Delta / 100.0);
		double left = x - zoom * (x - tb.Left);
		double width = tb.Width * zoom;
		var normal = NormalTransformedBounds;

		if (left < normal.Left)
			left = normal.Left;
		// Once the zoomed window would run past the right edge of the normal bounds, the zoom is
		// dropped and the full view comes back.
		if (left + width > normal.Right)
		{
			zoomFrom = zoomTo = double.NaN;
		}
		else
		{
			zoomFrom = left;
			zoomTo = left + width;
		}
		UpdateDataRanges();
	}

	public void ClearSelection()
	{
		zoomFrom = zoomTo = double.NaN;
		UpdateDataRanges();
	}

	public void SetSelection(double fromX, double toX)
	{
		zoomFrom = fromX;
		zoomTo = toX;
		UpdateDataRanges();
	}

	bool boundsOverridden = false;
	bool boundsLocked = false;
	double? overrideMin = null;
	double? overrideMax = null;
	double? lockedMin = null;
	double? lockedMax = null;

	public bool BoundsLocked
	{
		get { return boundsLocked; }
		set
		{
			boundsLocked = value;
			if (value)
			{
				var tb = TransformedBounds;
				lockedMin = tb.Min;
				lockedMax = tb.Max;
			}
			else
				lockedMin = lockedMax = null;
			UpdateDataRanges();
		}
	}

	public void SetOverrideBounds(double min, double max)
	{
		overrideMin = min.IsNaN() ? null as double? : min;
		overrideMax = max.IsNaN() ? null as double? : max;
		UpdateDataRanges();
	}

	int? panStartX = null;
	ViewBounds panStartBounds;

	public void BeginDrag(ViewerMouseEventArgs b)
	{
		panStartX = b.X;
		panStartBounds = TransformedBounds;
	}

	public bool EndDrag(ViewerMouseEventArgs b)
	{
		if (panStartX == null)
			return false;
		panStartX = null;
		return true;
	}

	public bool UpdateDrag(ViewerMouseEventArgs b)
	{
		if (panStartX == null)
			return false;

		// Dragging right moves the view left, hence the sign flip. The shift is clamped so the
		// window stays inside the normal bounds.
		var delta = -UnmapWidth(b.X - panStartX.Value);
		var normal = NormalTransformedBounds;
		var min = normal.Left - panStartBounds.Left;
		var max = normal.Right - panStartBounds.Right;

		// When the view at drag start already spans the normal bounds, panning has no room, so the
		// zoom is cleared.
		if (min >= max)
			zoomFrom = zoomTo = double.NaN;
		else
		{
			if (delta < min)
				delta = min;
			if (delta > max)
				delta = max;

			zoomFrom = panStartBounds.Left + delta;
			zoomTo = panStartBounds.Right + delta;
		}

		UpdateDataRanges();
		return true;
	}

	internal void RefreshView(bool full)
	{
		if (full)
		{
			UpdateScaling();
			Invalidate();
		}

		// After a data refresh, a visible marker is rebuilt at the last mouse position so its text
		// stays current.
		if (!LiveMarker.Hidden)
			HandleMouseMove(null, new ViewerMouseEventArgs(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, lastMousePosition.X, lastMousePosition.Y, 0), UnmapX(lastMousePosition.X, true), UnmapY(lastMousePosition.Y, true)));
	}

	public Color ContrastColor(Color a)
	{
		// On dark backgrounds the color is blended 60/40 toward white. For example, R=100 becomes
		// 100*0.6+255*0.4 = 162.
		if (BackColor.GetBrightness() < 0.3)
		{
			double f = 0.6;
			return Color.FromArgb((int)(a.R * f + 255 * (1 - f)), (int)(a.G * f + 255 * (1 - f)), (int)(a.B * f + 255 * (1 - f)));
		}
		else
			return a;
	}

	private static string FormatValue(double d)
	{
		return FormatterFactory.FormatNumber(d);
	}
}
