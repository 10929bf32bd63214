/*
 * Draws live variable graphs with a hover label showing the nearest sample's value. After a left
 * click sets an anchor, the label instead shows the time and value change from the anchor, plus
 * any checked range statistics. The mouse handlers move a small drag-mode state between idle,
 * anchored and tracking, and feed DrawMouseMoveInfo, which updates the overlay, the range band and
 * the highlighted watch. Wheel zoom, Shift-drag panning, SetSelection, locking and overriding all
 * write the zoom or bound fields and then call UpdateDataRanges, which applies them to the base
 * view.
 */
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
	/// <summary>
	/// A named statistic whose on/off state is kept in a semicolon-separated settings string. It
	/// formats a set of sampled values as "name = result".
	/// </summary>
	public class RangeFunction : ObservableBase, ICheckableFunction
	{
		public readonly string ID;

		public bool IsChecked {
			// Wrapping both the stored list and the ID in semicolons forces a whole-token match:
			// "max" is found in ";min;max;", but "ma" is not.
			get { return (";" + AppHost.ActionRunner.Settings.Embedded.LiveVariables.RangeFunctions + ";").Contains(";" + ID + ";"); }
			set {
				// Returning early stops a second append of the same ID and avoids a change
				// notification when nothing changed.
				if (IsChecked == value)
					return;
				// RemoveEmptyEntries drops blanks left by leading, trailing or doubled separators,
				// so rejoining does not keep empty tokens.
				var ids = AppHost.ActionRunner.Settings.Embedded.LiveVariables.RangeFunctions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				if (value)
					ids = ids.AppendSlow(ID).ToArray();
				else
					ids = ids.Except(new[] { ID }).ToArray();
				AppHost.ActionRunner.Settings.Embedded.LiveVariables.RangeFunctions = String.Join(";", ids);
				OnPropertyChanged("IsChecked");
			}
		}

		private readonly Func<IEnumerable<double>, string> _DoubleFunc;
		private readonly Func<IEnumerable<ulong>, string> _UnsignedFunc;
		private readonly Func<IEnumerable<long>, string> _SignedFunc;

		public RangeFunction(string name, Func<IEnumerable<double>, string> doubleFunc, Func<IEnumerable<ulong>, string> unsignedFunc, Func<IEnumerable<long>, string> signedFunc)
		{
			_DoubleFunc = doubleFunc; _UnsignedFunc = unsignedFunc; _SignedFunc = signedFunc; ID = name;
		}

		/// <summary>
		/// Used for statistics that return the input type, such as Min and Max. Integer results
		/// print through ToString and doubles through FormatValue.
		/// </summary>
		public RangeFunction(string name, Func<IEnumerable<double>, double> doubleFunc, Func<IEnumerable<ulong>, ulong> unsignedFunc, Func<IEnumerable<long>, long> signedFunc)
			: this(name, a => FormatValue(doubleFunc(a)), a => unsignedFunc(a).ToString(), a => signedFunc(a).ToString())
		{
		}

		/// <summary>
		/// Used for statistics whose result is always a double, such as Average, so all three
		/// variants go through FormatValue.
		/// </summary>
		public RangeFunction(string name, Func<IEnumerable<double>, double> doubleFunc, Func<IEnumerable<ulong>, double> unsignedFunc, Func<IEnumerable<long>, double> signedFunc)
			: this(name, a => FormatValue(doubleFunc(a)), a => FormatValue(unsignedFunc(a)), a => FormatValue(signedFunc(a)))
		{
		}

		public override string ToString()
		{
			return ID;
		}

		/// <summary>
		/// A null or empty array returns "ID = ???" before any statistic runs, so Min, Max or
		/// Average never see an empty sequence.
		/// </summary>
		public string Format(object[] values)
		{
			if (values.IsNullOrEmpty())
				return ID + " = ???";
			string res;
			// Only the first element's type picks the branch, and every element is then converted
			// to that branch's type. Byte, ushort, uint, ulong and any other type fall to the
			// unsigned branch.
			if (values[0] is double || values[0] is float)
				res = _DoubleFunc(values.Select(Convert.ToDouble));
			else if (values[0] is int || values[0] is short || values[0] is long || values[0] is sbyte)
				res = _SignedFunc(values.Select(Convert.ToInt64));
			else
				res = _UnsignedFunc(values.Select(Convert.ToUInt64));
			return ID + " = " + res;
		}
	}

	ChartHost chartHost;

	public readonly GraphView.LiveOverlay LiveMarker;
	public readonly GraphView.BoundsMarker RangeBand;
	public readonly RangeFunction[] RangeFunctions;

	/// <summary>
	/// The mode decides which point ends the measurement. Anchored follows the cursor after a
	/// press; Tracking keeps the release point while the cursor moves on.
	/// </summary>
	enum DragMode
	{
		Idle,
		Anchored,
		Tracking,
	}

	DragMode dragMode;

	/// <summary>
	/// Set on a left press without Shift; used as the start of the measured range.
	/// </summary>
	ViewerMouseEventArgs anchorPoint;
	/// <summary>
	/// Set on a left release that is not a pan; used as the measured end in Tracking mode.
	/// </summary>
	ViewerMouseEventArgs dragStartPoint;

	/// <summary>
	/// Kept so RefreshView can replay a mouse move at the same spot after the data changes.
	/// </summary>
	Point lastMousePosition;
	/// <summary>
	/// The watch whose Status was last changed; it is set back to WatchStatus.c when another watch
	/// takes over, or on reset and mouse leave.
	/// </summary>
	LiveWatch2 highlightedWatch;
	string overrideLabel;

	public LiveVariablesViewer(ChartHost host)
	{
		chartHost = host;
		LiveMarker = AddLiveOverlay();
		LiveMarker.TextColor = Color.Black;
		LiveMarker.BorderColor = Color.Black;

		// An alpha of 170 out of 255 keeps the label fill partly see-through.
		LiveMarker.FillColor = Color.FromArgb(170, Color.LightGreen);

		RangeBand = AddBoundsMarker(0, 0, false);

		// Grid lines come from the anchors in the settings; an empty setting leaves the default
		// grid. Step is range divided by (pixels / spacing), then aligned. For example, 400 px
		// with spacing 50 allows 8 lines, so a range of 0..100 gives a raw step of 12.5.
		ComputeGridLines += (sender, args) =>
		{
			try
			{
				string anchorSetting = AppHost.ActionRunner.Settings.Embedded.LiveVariables.ValueScalingAnchors;
				if (String.IsNullOrEmpty(anchorSetting))
					return;

				// int.Parse throws on any non-numeric entry, including the empty token between
				// ";;". The catch below logs it and leaves the grid unchanged.
				var anchors = anchorSetting.Split(';').ArraySelect(int.Parse).ToHashSet();
				anchors.Add(1);
				anchors.Add(10);
				int[] magics = anchors.ToArray().OrderBy(i => i).ToArray();

				if (!boundsOverridden)
					ScaleBoundsPicker.PickPreferredScaleBounds(ref args.MinValue, ref args.MaxValue, magics);

				double maxLines = args.GraphAreaSizeInPixels / args.GridSettings.SpacingParameter;
				double step = (args.MaxValue - args.MinValue) / maxLines;
				step = ScaleBoundsPicker.AlignToPreferredNumber(step, true, magics);

				// A zero step would never advance the loop below.
				if (step == 0)
					return;
				int decimalDigits;
				// Digits come from the step's magnitude: a step of 0.05 gives ceil(1.30) = 2
				// decimals, and any step of 1 or more gives 0.
				if (step >= 1)
					decimalDigits = 0;
				else
					decimalDigits = (int)Math.Ceiling(-Math.Log10(Math.Abs(step)));

				var lines = new List<GridLineDefinition>();
				// Lines go at Min, Min+step and so on, strictly below Max. Max gets its own line
				// afterwards: with 0..1 and step 0.3 the lines are 0, 0.3, 0.6, 0.9 and 1.
				for (double v = args.MinValue; v < args.MaxValue; v += step)
				{
					lines.Add(new GridLineDefinition()
					{
						Value = v,
						ExplicitLabel = string.Format("{0:f" + decimalDigits + "}", v)
					});

					// Returning here leaves args.GridLines unassigned, so the default grid is
					// drawn instead.
					if (lines.Count > 1000)
					{
						Diagnostics2.Log.Info(string.Format("Too many grid lines (size={0}, spacing={1}, cnt = {2}, range={3}, step={4})", args.GraphAreaSizeInPixels, args.GridSettings.SpacingParameter, maxLines, args.MaxValue - args.MinValue, step));
						return;
					}
				}
				lines.Add(new GridLineDefinition()
				{
					Value = args.MaxValue,
					ExplicitLabel = string.Format("{0:f" + decimalDigits + "}", args.MaxValue)
				});

				args.GridLines = lines.ToArray();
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

		// Average has no ulong overload, so unsigned values are cast to long first. Array order
		// sets the order of the lines in the label.
		RangeFunctions = new[]
		{
			new RangeFunction("min", Enumerable.Min, Enumerable.Min, Enumerable.Min),
			new RangeFunction("max", Enumerable.Max, Enumerable.Max, Enumerable.Max),
			new RangeFunction("average", Enumerable.Average, a => a.Average(x => (long)x), Enumerable.Average),
			new RangeFunction("stddev", Sqrt, a => Sqrt(a.Select(b => (double)b)), a => Sqrt(a.Select(b => (double)b))),
		};
	}

	private static double Square(double value) { return value * value; }

	/// <summary>
	/// Population standard deviation: the mean squared deviation is divided by the count, not
	/// count-1. For 2,4,4,4,5,5,7,9 the mean is 5, the squared deviations sum to 32, 32/8 = 4, and
	/// the result is 2.
	/// </summary>
	private static double Sqrt(IEnumerable<double> nums)
	{
		var avg = nums.Average();
		int cnt = nums.Count();
		return Math.Sqrt(nums.Sum(a => Square(a - avg)) / cnt);
	}

	/// <summary>
	/// A Shift press starts a pan. A plain press fixes the anchor and draws at once with no anchor,
	/// so the label appears before the mouse moves.
	/// </summary>
	void HandleMouseDown(GraphView sender, ViewerMouseEventArgs args)
	{
		if (args.Button == System.Windows.Forms.MouseButtons.Left)
		{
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
		// EndDrag returns true only if a pan was running, and then the mode is left alone.
		// Otherwise the release freezes the measured end: Tracking while a range is shown, else
		// Idle.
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
		// Panning is applied first so the label is drawn against the updated view.
		UpdateDrag(args);
		lastMousePosition = args?.Location ?? default(Point);
		if (dragMode == DragMode.Tracking)
			DrawMouseMoveInfo(args, dragStartPoint, anchorPoint);
		else if (dragMode == DragMode.Anchored)
			DrawMouseMoveInfo(args, args, anchorPoint);
		else
			DrawMouseMoveInfo(args, args, null);
	}


	/// <summary>
	/// When set, this text replaces the whole hover display. It skips the nearest-graph lookup and
	/// leaves the range band untouched.
	/// </summary>
	public string OverrideLabel
	{
		get { return overrideLabel; }
		set
		{
			overrideLabel = value;
		}
	}

	/// <summary>
	/// The cursor places the label, the target picks the nearest graph and sample, and a non-null
	/// anchor starts a measurement. Without one, the label shows the name, time label and value;
	/// with one, it shows name, Δt, ΔY, rate and checked statistics.
	/// </summary>
	void DrawMouseMoveInfo(ViewerMouseEventArgs cursor, ViewerMouseEventArgs target, ViewerMouseEventArgs anchor)
	{
		try
		{
			if (OverrideLabel != null)
			{
				LiveMarker.Hidden = false;
				LiveMarker.Text = OverrideLabel;
				LiveMarker.X = cursor.DataX;
				LiveMarker.Y = cursor.DataY;
				Invalidate();
				return;
			}
			var watch = FindNearestGraph(target.DataX, target.Y, true);
			SamplePoint? anchorSample = null;
			int anchorIndex;
			if (anchor != null && watch != null)
			{
				watch.Graph.FindSample(anchor.DataX, out anchorIndex);
				// The index is bounds-checked before use, so an anchor outside the series simply
				// gives no measurement.
				if (anchorIndex >= 0 && anchorIndex < watch.Graph.Series.Samples.Count)
					anchorSample = watch.Graph.Series.Samples[anchorIndex];
			}

			string str = null;

			ValueTimeline timeline = watch?.Graph?.Tag as ValueTimeline;
			if (watch != null)
			{
				var cell = timeline?.LookupValue(watch.Sample);
				if (cell != null)
				{
					str = watch.Graph.Name;
					var ts = cell.TimeLabel;
					if (ts != null && ts != "")
						str += "\r\n" + ts;
					str += string.Format("\r\nValue: {0}", cell);
					if (anchorSample != null)
					{
						var baseCell = timeline?.LookupValue(anchorSample.Value);
						if (baseCell != null)
						{
							var msec = cell.MillisecondsElapsedFrom(baseCell);
							string dtString;
							// NaN drops the Δt line. Values over 10000 ms show in seconds, so
							// 25000 gives "Δt=25 seconds".
							if (double.IsNaN(msec))
								dtString = "";
							else if (msec > 10000)
								dtString = string.Format("\nΔt={0:f0} seconds", msec / 1000);
							else
								dtString = string.Format("\nΔt={0:f0} msec", msec);

							var baseNumber = baseCell.AsNumber;
							var number = cell.AsNumber;

							string difference;
							// The baseline's type decides the arithmetic; non-floating values are
							// subtracted as Int64.
							if (baseNumber is double || baseNumber is float)
								difference = FormatValue(Convert.ToDouble(number) - Convert.ToDouble(baseNumber));
							else
								difference = string.Format("{0}", Convert.ToInt64(number) - Convert.ToInt64(baseNumber));

							str = watch.Graph.Name + dtString + "\nΔY=" + difference;
							if (!double.IsNaN(msec))
								str += string.Format("\nrate={0:f2}/sec", (Convert.ToDouble(number) - Convert.ToDouble(baseNumber)) / msec * 1000);

							object[] rangeValues = null;
							// Range values are fetched once, only when some function is checked,
							// over the two X positions in ascending order. A null result stops all
							// range output.
							foreach (var f in RangeFunctions)
							{
								if (f.IsChecked)
								{
									if (rangeValues == null)
										rangeValues = timeline?.GetValues(Math.Min(watch.X, anchorSample.Value.X), Math.Max(watch.X, anchorSample.Value.X));
									if (rangeValues == null)
										break;
									str += "\n" + f.Format(rangeValues);
								}
							}
						}
					}
				}
			}

			if (watch == null || str == null)
				ResetLiveState();
			else
			{
				if (highlightedWatch != null && highlightedWatch != watch)
					highlightedWatch.Status = WatchStatus.c;
				highlightedWatch = watch;
				// Status is changed only when there is no anchor sample.
				if (anchorSample == null)
					watch.Status = WatchStatus.e;

				LiveMarker.Hidden = false;
				LiveMarker.Text = str;
				LiveMarker.X = cursor.DataX;
				LiveMarker.Y = cursor.DataY;
				if (anchorSample != null)
				{
					// Clamping keeps the band inside the visible X range even when an endpoint is
					// scrolled out.
					RangeBand.Left = ClampToBounds(Math.Min(anchorSample.Value.X, watch.X));
					RangeBand.Right = ClampToBounds(Math.Max(anchorSample.Value.X, watch.X));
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

	/// <summary>
	/// Returns the view to plain hover: clears the highlight, hides the label and band, and goes
	/// back to Idle.
	/// </summary>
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

	/// <summary>
	/// NaN in both means no zoom, so the full range is shown.
	/// </summary>
	double zoomFrom = double.NaN;
	double zoomTo = double.NaN;

	/// <summary>
	/// For each end a locked value beats an override, and NaN means none. Bounds count as
	/// overridden only when both ends are known. If neither zoom nor override applies, custom
	/// bounds are turned off. Zoom-out is offered whenever zoomFrom is set.
	/// </summary>
	private void UpdateDataRanges()
	{

		double range1 = (!lockedMin.HasValue) ? (!overrideMin.HasValue ? double.NaN : overrideMin.GetValueOrDefault()) : lockedMin.GetValueOrDefault();
		double range2 = (!lockedMax.HasValue) ? (!overrideMax.HasValue ? double.NaN : overrideMax.GetValueOrDefault()) : lockedMax.GetValueOrDefault();
		boundsOverridden = !double.IsNaN(range1) && !double.IsNaN(range2);

		if (!double.IsNaN(zoomFrom) && !double.IsNaN(zoomTo))
			ForceNewBounds(zoomFrom, zoomTo, range1, range2);
		else if (boundsOverridden)
			ForceNewBounds(zoomFrom, zoomTo, range1, range2);
		else
			ForceCustomBounds = false;
		chartHost.CanZoomOut = !double.IsNaN(zoomFrom);
	}

	protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
	{
		base.OnMouseWheel(e);
		var tb = TransformedBounds;

		double x = UnmapX(e.X, false);
		// One notch with delta 120 gives 0.9^1.2 ≈ 0.88, which narrows the view; a negative delta
		// widens it. The point under the cursor stays put: with bounds 0..100, x=50 and zoom 0.5,
		// the new range is 25..75.
		double zoom = Math.Pow(0.9, e.Delta / 100.0);
		double left = x - zoom * (x - tb.Left);
		double width = tb.Width * zoom;
		var normal = NormalTransformedBounds;

		if (left < normal.Left)
			left = normal.Left;
		// If the window would run past the full range, zoom is cleared, so zooming out far enough
		// returns to the unzoomed view.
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
			// Locking captures the current min and max; unlocking drops them so overrides or
			// autoscale apply again.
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
		// NaN leaves that end unset instead of fixing it.
		overrideMin = min.IsNaN() ? null : min;
		overrideMax = max.IsNaN() ? null : max;
		UpdateDataRanges();
	}

	int? panStartX = null;
	ViewBounds panStartBounds;

	public void BeginDrag(ViewerMouseEventArgs args)
	{
		panStartX = args.X;
		panStartBounds = TransformedBounds;
	}

	public bool EndDrag(ViewerMouseEventArgs args)
	{
		if (panStartX == null)
			return false;
		panStartX = null;
		return true;
	}

	/// <summary>
	/// Dragging right moves the view left, because the pixel offset is negated into data units. min
	/// and max limit the shift so the window stays inside the full range. For full 0..100 and start
	/// 20..60, delta is clamped to -20..40. A window as wide as the full range clears the zoom.
	/// </summary>
	public bool UpdateDrag(ViewerMouseEventArgs args)
	{
		if (panStartX == null)
			return false;

		var delta = -UnmapWidth(args.X - panStartX.Value);
		var normal = NormalTransformedBounds;
		var min = normal.Left - panStartBounds.Left;
		var max = normal.Right - panStartBounds.Right;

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

	/// <summary>
	/// After a full rescale and redraw, a visible label is refreshed by replaying a buttonless move
	/// at the last mouse position.
	/// </summary>
	internal void RefreshView(bool full)
	{
		if (full)
		{
			UpdateScaling();
			Invalidate();
		}

		if (!LiveMarker.Hidden)
			HandleMouseMove(null, new ViewerMouseEventArgs(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, lastMousePosition.X, lastMousePosition.Y, 0), UnmapX(lastMousePosition.X, true), UnmapY(lastMousePosition.Y, true)));
	}

	/// <summary>
	/// On a dark background (brightness below 0.3) the color is blended 60% with 40% white. For
	/// example, (0,0,255) becomes (102,102,255).
	/// </summary>
	public Color ContrastColor(Color color)
	{
		if (BackColor.GetBrightness() < 0.3)
		{
			double f = 0.6;
			return Color.FromArgb((int)(color.R * f + 255 * (1 - f)), (int)(color.G * f + 255 * (1 - f)), (int)(color.B * f + 255 * (1 - f)));
		}
		else
			return color;
	}

	private static string FormatValue(double value)
	{
		return FormatterFactory.FormatNumber(value);
	}
}
