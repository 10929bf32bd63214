/*
 * Chooses how a debugger data node is plotted and builds the matching series source. GetSeriesKind
 * picks a kind name from the node's shape: historical nodes and readable scalars get the
 * historical-scalar kind, array-flagged values get the static-array kind, and anything else gets
 * null. CreateSeries uses that choice when no format is passed, and returns null for a name
 * matching neither constant. The static-array source tracks the node's children and redraws
 * through a throttle, plotting each numeric child at its index. The historical-scalar source
 * pushes scalar samples into a subscription from the resolver, keyed by data set id, reserved link
 * id or full name.
 */
using System;
using System.Collections.Generic;
using MeldeTia;
using VisualGDBExpressions;
using GardaTec.Graphs.Backend;

public static class SeriesSourceFactory
{
	public static string GetSeriesKind(DataNode dataLoggingComponent, bool showRawValues)
	{
		DataValue directOutput = dataLoggingComponent?.Value;
		string preferredFormat = null;
		// Order matters: a historical node is classed as historical scalar before its value's
		// array flag is checked.
		if (dataLoggingComponent is HistoricalDataNode)
			preferredFormat = SeriesKindNames.HistoricalScalarName;
		else if (directOutput != null && (directOutput.Flags & DebugOptions.IsArray) != 0)
			preferredFormat = SeriesKindNames.StaticArrayName;
		else if ((directOutput as ScalarValue)?.GetScalarValue(out _) != null)
			preferredFormat = SeriesKindNames.HistoricalScalarName;
		return preferredFormat;
	}

	public static ISeriesSource CreateSeries(DataNode view, UiDispatcher mainThreadInvoker, string currentFormat, DataResolver tracingTools, bool showRawValues)
	{
		// A null format means auto-detect; if detection also fails, the method returns null.
		if (currentFormat == null)
			currentFormat = GetSeriesKind(view, showRawValues);
		if (currentFormat == SeriesKindNames.StaticArrayName)
			return new StaticArraySeries(view, mainThreadInvoker);
		else if (currentFormat == SeriesKindNames.HistoricalScalarName)
			return new HistoricalScalarSeries(view, tracingTools);
		return null;
	}

	public class StaticArrayKind : IGrapher
	{
		public static readonly StaticArrayKind Instance = new StaticArrayKind();
		public string KindName => SeriesKindNames.StaticArrayName;
		public bool IsScalar => false;
		/// <summary>
		/// X values here are child indexes, not times, so no time conversion exists.
		/// </summary>
		public TimeSpan? ToTimeSpan(double a) => null;
	}

	public class HistoricalScalarKind : IGrapher
	{
		public static readonly HistoricalScalarKind Instance = new HistoricalScalarKind();

		/// <summary>
		/// ToScaledMs turns 2 ms into 2000, and FromScaledMs turns 2000 back into 2 ms.
		/// </summary>
		const double ScaleFactor = 1000;

		public static double ToScaledMs(TimeSpan a)
		{
			return a.TotalMilliseconds * ScaleFactor;
		}

		public static TimeSpan FromScaledMs(double a)
		{
			return TimeSpan.FromMilliseconds(a / ScaleFactor);
		}

		public string KindName => SeriesKindNames.HistoricalScalarName;
		public bool IsScalar => true;
		/// <summary>
		/// Turns a scaled axis value back into a TimeSpan for the chart.
		/// </summary>
		TimeSpan? IGrapher.ToTimeSpan(double a) => FromScaledMs(a);
	}

	class StaticArraySeries : ISeriesSource, ISessionHost, IDisposable
	{
		readonly DataNode _view;
		ChartSeries2 _dataSet;
		ScanThrottle _throttling;
		StatusReport _status;
		bool _pulled;
		bool _newSubscription;
		public event EventHandler<ConfiguratorEventArgs> StateChanged;
		HashSet<DataNode> _subscribedItems = new HashSet<DataNode>();

		public StaticArraySeries(DataNode view, UiDispatcher mainThreadInvoker)
		{
			_view = view;

			_dataSet = new ChartSeries2(view.Name);
			// DoReport is handed to this throttle as its callback, while Reconfigure and
			// OnChildChanged only call KickOff.
			_throttling = new ScanThrottle(mainThreadInvoker, 500, 3, DoReport);

			if (_view.Children != null)
				_view.Children.ChildrenChanged += OnChildrenChanged;
			// _newSubscription is still false here, so the Attributes request is cleared until
			// Initialize gets a non-null style.
			UpdateSubscription();
			Reconfigure();
		}

		public void Initialize(GraphStyle clustering)
		{
			_newSubscription = clustering != null;
			UpdateSubscription();
		}

		void UpdateSubscription()
		{
			if (_newSubscription)
				_view.RequestedFields |= RequestFlags.Attributes;
			else
				_view.RequestedFields &= ~RequestFlags.Attributes;
		}

		void OnChildrenChanged(object sender, ChildrenChangedArgs e)
		{
			if (!e.IsPreliminaryNotification)
			{
				_pulled = true;
				// With 5 children this sets (0, 4); with none, Max(1, 0) - 1 gives (0, 0). Setting
				// _pulled removes the "Loading children..." text.
				_dataSet.SetPointsPerLine(0, Math.Max(1, _view.Children?.Children?.Length ?? 0) - 1);
			}

			// Runs for preliminary notifications too, so newly listed children start requesting
			// data.
			Reconfigure();
		}

		void Reconfigure()
		{
			var children = _view.Children?.Children;
			if (children == null)
				return;

			foreach (var child in children)
			{
				child.RequestedFields |= RequestFlags.Data;
				// HashSet.Add returns false for a child already seen, so each child's Changed
				// handler is attached only once across repeated Reconfigure calls.
				if (_subscribedItems.Add(child))
					child.Changed += OnChildChanged;
			}

			_throttling.KickOff(false);
		}

		private void OnChildChanged(object sender, ValueChangedArgs e)
		{
			if (e.IsDirect)
				_throttling.KickOff(false);
		}

		void DoReport()
		{
			List<DataPoint> points = new List<DataPoint>();
			var children = _view.Children?.Children;
			string alternativeText = null;

			if (children != null)
			{
				int dataPointIndex = 0;
				int numUnpublished = 0;

				foreach (var child in children)
				{
					if (child.Value == null || (child.Value.Flags & (DebugOptions.Unreadable | DebugOptions.NotLoaded)) != 0)
						numUnpublished++;

					if (child.Value is ScalarValue scalar)
					{
						double? val = scalar.GetScalarValue(out _)?.ToDouble();
						if (val.HasValue && !double.IsNaN(val.Value))
							points.Add(new DataPoint(dataPointIndex, val.Value));
					}
					// The index advances for every child, so x stays the child's position. For
					// values 3, NaN, 5 the points are (0,3) and (2,5).
					dataPointIndex++;
				}

				// For 10 children with 2 unreadable, the text is "8/10 points loaded...".
				if (!_pulled)
					alternativeText = "Loading children...";
				else if (numUnpublished != 0)
					alternativeText = string.Format("{0}/{1} points loaded...", children.Length - numUnpublished, children.Length);
			}

			_dataSet.Clear();
			_dataSet.AddPoints(points);

			var value = _view.Value;
			// Status priority: the node's own error, then loading or progress text, then an error
			// when children exist but none gave a number.
			if (value != null && (value.Flags & DebugOptions.HasError) != 0)
				_status = new StatusReport(StatusReportType.Error, value.Format(default(ValueFormattingOptions)), null);
			else if (alternativeText != null)
				_status = new StatusReport(alternativeText, -1);
			else if (points.Count == 0 && _view.Children?.Children?.Length > 0)
				_status = new StatusReport(StatusReportType.Error, "Could not find any data points", null);
			else
				_status = null;

			StateChanged?.Invoke(this, new ConfiguratorEventArgs());
		}

		public ConnectionInfo Connection => _dataSet;
		public StatusReport Options => _status;

		public void Dispose()
		{
			// Clears the Attributes request before the event handlers are detached.
			Initialize(null);

			if (_view.Children != null)
				_view.Children.ChildrenChanged -= OnChildrenChanged;

			foreach (var ch in _subscribedItems)
				ch.Changed -= OnChildChanged;

			_subscribedItems.Clear();
		}

		public bool IsOwnNode(DataNode a, DataValue b)
		{
			// Matches on the node only; the value argument is ignored.
			if (a == _view)
				return true;
			return false;
		}

		public void Reset()
		{
		}

		public bool SupportsZoom => false;
		public IGrapher Status2 => StaticArrayKind.Instance;
	}

	class HistoricalScalarSeries : ISeriesSource, ISessionHost, IDisposable, IDataLinkHandler
	{
		DataNode _view;
		DataResolver _tracingTools;
		ConnectionInfo _dataSetModel;
		SeriesSubscription _livePanel;
		bool _callbacksPeeled;
		IDisposable _sharedPanelReference;
		readonly StatusReport _status;

		public event EventHandler<ConfiguratorEventArgs> StateChanged;

		public HistoricalScalarSeries(DataNode view, DataResolver tracingTools)
		{
			_view = view;
			_tracingTools = tracingTools;
			var view_value = view.Value;
			// The subscription key is tried in order: historical data set id, then the link's
			// reserved id, then the full name. If none is found, _livePanel and Connection stay
			// null.
			if (view is HistoricalDataNode historical)
			{
				_livePanel = tracingTools.CreateSubscription(historical.DataSetId, out _dataSetModel);
				Bind(_view, view_value);
				return;
			}

			if (view is IValueLink link)
			{
				string reservedId = link.GetReservedId();
				if (reservedId != null)
				{
					_livePanel = tracingTools.CreateSubscription(reservedId, out _dataSetModel);
					// Also registers this object with the link, so later values arrive through
					// OnLinkValueChanged.
					_sharedPanelReference = link.Subscribe(this);
					Bind(_view, view_value);
					return;
				}
			}

			string fullName = view?.FullName;
			if (fullName != null)
			{
				_livePanel = tracingTools.CreateSubscription(fullName, out _dataSetModel);
				Bind(_view, view_value);
				StateChanged?.Invoke(this, new ConfiguratorEventArgs());
			}
		}

		public ConnectionInfo Connection => _dataSetModel;
		public StatusReport Options => _status;

		public void Dispose()
		{
			_callbacksPeeled = true;
			ActionDisposable.DisposeAndClear(ref _sharedPanelReference);
			// The link registration is released before the live subscription that its callbacks
			// write into.
			ActionDisposable.DisposeAndClear(ref _livePanel);
		}

		/// <summary>
		/// False when the node is not a FlaggedNode.
		/// </summary>
		public bool IsFlagged => (_view as FlaggedNode)?.UsesDynamicPanel ?? false;

		public bool Bind(DataNode a, DataValue b)
		{
			// While a link registration exists, samples come only through OnLinkValueChanged, and
			// Bind just returns true.
			if (_sharedPanelReference != null)
				return true;

			if (b is ScalarValue s)
			{
				// Only a ScalarSample result is forwarded; other values are dropped.
				if (s.GetScalarValue(out _) is ScalarSample value)
				{
					_livePanel?.UpdateValue(value);
				}
			}
			return true;
		}

		public void Refresh()
		{
			_livePanel?.ResetAveraging();
		}

		public void Initialize(GraphStyle a)
		{
		}

		public bool OnLinkValueChanged(IValueLink o, LinkChangeArgs a)
		{
			_livePanel?.UpdateValue(a.Value);
			return true;
		}

		public IGrapher Status2 => HistoricalScalarKind.Instance;
	}

	public static class SeriesKindNames
	{
		/// <summary>
		/// These names are what GetSeriesKind returns and what CreateSeries compares against.
		/// </summary>
		public const string StaticArrayName = "StaticArray";
		public const string HistoricalScalarName = "HistoricalScalar";
	}
}
