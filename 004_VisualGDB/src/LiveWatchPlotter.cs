/*
 * Records scalar live-watch values over time and draws them as chart series. StartPlottingVariable
 * gets or creates one NodeGraphData per node UniqueID, attaches a series, and returns a disposable
 * handle; disposing a node's last handle removes its series. UpdateActiveState tracks paused
 * intervals and has every NodeGraphData read its node's value through the shared
 * LiveWatchUpdateTracker, stamping each sample with elapsed milliseconds that exclude paused time.
 * UpdateGraphs then adds undrawn samples to each series, trims points older than the selected
 * scope, and refreshes the viewer. The graphs dictionary is read and changed only under its own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDBExtensibility.LiveWatch;

class LiveWatchPlotter:ObservableBase, IPlottingController,ChartHost
{
  public GraphView Viewer {
    get { return viewer; }
  }
  public ICheckableFunction[] RangeFunctions {
    get { return viewer.RangeFunctions.ToArray (); }
  }
  readonly ox5 colorPool = new ox5 ();
  /// <summary>
  /// Keyed by node UniqueID and shared by every handle plotting that node; only Reset removes
  /// entries, so sample history outlives the series.
  /// </summary>
  Dictionary<string, NodeGraphData> graphs = new Dictionary<string, NodeGraphData> ();
  DateTime startTime = DateTime.Now;
  /// <summary>
  /// DateTime.MinValue means not currently paused.
  /// </summary>
  DateTime pauseStart = DateTime.MinValue;
  readonly LiveVariablesViewer viewer;
  LiveWatchController controller;
  ScaleMode scaleMode = ScaleMode.NormalModes [0];
  bool suspendGraphUpdating;
  bool showGraphArea;
  bool canZoomOut;
  object selectedOwner;
  /// <summary>
  /// Holds the row height while the graph area is hidden so ShowGraphArea can restore it.
  /// </summary>
  System.Windows.GridLength savedGraphRowHeight = new System.Windows.GridLength (1, System.Windows.GridUnitType.Star);
  /// <summary>
  /// Sum of completed pauses only; a pause still in progress is added by GetElapsedMilliseconds.
  /// </summary>
  TimeSpan totalPausedTime = new TimeSpan ();
  System.Windows.GridLength graphRowHeight = System.Windows.GridLength.Auto;

  public LiveWatchPlotter (LiveWatchController controller)
  {
    this.controller = controller;
    viewer = new LiveVariablesViewer (this);
    viewer.AdditionalPadding = new System.Windows.Forms.Padding ();
    viewer.c = AppHost.ActionRunner.Settings.Embedded.LiveVariables.ShowLegend;

    Viewer.FormatXValue += FormatTimeLabel;
    Viewer.FormatYValue += FormatValueLabel;

    Viewer.i1 += OnViewerDoubleClick;

    var menu = new System.Windows.Forms.ContextMenu ();
    menu.MenuItems.Add ("Zoom into selection").Click += OnZoomIntoSelectionClick;
    menu.MenuItems.Add ("Export selected data").Click += OnExportSelectedDataClick;
    Viewer.ContextMenu = menu;
  }

  public event EventHandler<ro3> ExportRequested;

  void OnExportSelectedDataClick (object sender, EventArgs e)
  {
    if (!viewer.RangeActive)
      return;

    if (ExportRequested != null)
      ExportRequested (this, new ro3 (viewer.RangeBand.d, viewer.RangeBand.p));
  }

  void OnZoomIntoSelectionClick (object sender, EventArgs e) { viewer.SetSelection (viewer.RangeBand.d, viewer.RangeBand.p); }
  /// <summary>
  /// Restarts the time base as well as clearing data, so the next samples start again near zero
  /// milliseconds.
  /// </summary>
  public void Reset ()
  {
    Viewer.l ();
    viewer.ResetLiveState ();
    colorPool.k ();
    colorPool.g = VisualGDBSettings.ParseColorList (AppHost.ActionRunner.Settings.Embedded.LiveVariables.DefaultColors).ToList ();
    lock (graphs)
      graphs.Clear ();
    startTime = DateTime.Now;
    totalPausedTime = TimeSpan.Zero;
    pauseStart = DateTime.MinValue;
  }

  /// <summary>
  /// The value is in milliseconds and minutes are not capped at 60: 125500 gives "02:05" and
  /// 3700000 gives "61:40".
  /// </summary>
  void FormatTimeLabel (object sender, double value, ref string label)
  {
    int totalSeconds = (int)(value / 1000);
    int minutes = totalSeconds / 60;
    int seconds = totalSeconds % 60;
    label = string.Format ("{0:d2}:{1:d2}", minutes, seconds);
  }

  void FormatValueLabel (object sender, double value, ref string label)
  {
    label = FormatterFactory.FormatNumber (value);
  }

  /// <summary>
  /// Only drawing is toggled; UpdateActiveState keeps sampling, and FlushPendingPoints draws the
  /// backlog after resuming.
  /// </summary>
  void OnViewerDoubleClick (GraphView sender, ViewerMouseEventArgs e)
  {
    SuspendGraphUpdating = !SuspendGraphUpdating;
  }

  public void Refresh ()
  {
    viewer.ClearSelection ();
  }

  /// <summary>
  /// Recomputed only for the selected owner, so its series marks match the owners that still hold
  /// handles.
  /// </summary>
  public void OnGraphHandleDisposed (object owner)
  {
    if (owner == this.selectedOwner)
      RefreshSelectedState (this.selectedOwner);
  }

  /// <summary>
  /// Example: 20 s after startTime, with 5 s of completed pauses and a pause running for 2 s, the
  /// result is 13000. The running pause is measured to DateTime.Now, not to time.
  /// </summary>
  int GetElapsedMilliseconds (DateTime time)
  {
    TimeSpan currentPause = TimeSpan.Zero;
    if (this.pauseStart != DateTime.MinValue)
      currentPause = DateTime.Now - this.pauseStart;
    return (int)(time - this.startTime - this.totalPausedTime - currentPause).TotalMilliseconds;
  }

  public IScalarVariableGraphData GetVariableGraphData (IScalarLiveWatchNode node)
  {
    lock (graphs) {
      // A null node is looked up under an empty key and does not throw.
      return graphs.GetOrDefault (node?.UniqueID ?? "");
    }
  }

  public IScalarVariableGraphHandle StartPlottingVariable (IScalarLiveWatchNode node, object owner)
  {
    NodeGraphData data;
    lock (graphs)
      data = graphs.GetOrInsert (node.UniqueID, CreateGraphData);
    // Checked before a series is created: only when an existing series gains another handle does
    // its owner-based marking need recomputing.
    bool hadSeries = data.series != null;
    if (data.series == null) {
      data.color = colorPool.f ();

      var series = new Series ();
      var color = viewer.ContrastColor (data.color);
      data.series = Viewer.d (series, color, 2, node.UniqueID);
      // PlottedNodes and RefreshSelectedState read this back to get from a series to its
      // NodeGraphData.
      data.series.f1 = data;
      // Reset to 0 because samples survive a released series, so a replotted node redraws its
      // whole history.
      data.nextPointIndex = 0;

      OnPropertyChanged (nameof (HasNoGraphs));
    }
    var handle = data.CreateHandle (node, owner);
    if (hadSeries)
      RefreshSelectedState (selectedOwner);
    // Plotting a variable always reveals the graph area and resumes drawing.
    if (!ShowGraphArea)
      ShowGraphArea = true;
    if (SuspendGraphUpdating)
      SuspendGraphUpdating = false;
    viewer.ClearSelection ();
    return handle;
  }

  public void UpdateActiveState (bool paused, LiveWatchUpdateTracker tracker)
  {
    // Repeated paused calls keep the first pauseStart. Resuming adds the interval once: paused at
    // 10 s and resumed at 14 s adds 4 s.
    if (paused) {
      if (this.pauseStart == DateTime.MinValue)
        this.pauseStart = DateTime.Now;
    }
    else {
      if (this.pauseStart != DateTime.MinValue) {
        this.totalPausedTime += DateTime.Now - this.pauseStart;
        this.pauseStart = DateTime.MinValue;
      }
    }

    NodeGraphData[] all;
    // Copied under the lock so sampling and drawing run without holding it.
    lock (graphs)
      all = graphs.Values.ToArray ();
    foreach (var i in all)
      i.SampleValue (tracker);
  }

  public void UpdateGraphs ()
  {
    if (controller.Engine == null)
      return;
    // Errors are logged and not rethrown, so one failed refresh doesn't stop later ones.
    try {
      if (!SuspendGraphUpdating) {
        NodeGraphData[] all;
        lock (graphs)
          all = graphs.Values.ToArray ();

        bool updated = false;
        foreach (var i in all)
          updated |= i.FlushPendingPoints ();

        var scope = controller.SelectedScope;
        // A scope of 0 seconds keeps everything. Example: 70000 ms elapsed with a 60 s scope gives
        // dw = 10000, and series points below that go; the samples list itself is never trimmed.
        if (scope != null && scope.Seconds != 0) {
          double dw = GetElapsedMilliseconds (DateTime.Now) - scope.Seconds * 1000;
          foreach (var i in all)
            i.series?.c1?.RemoveBelow (dw);
        }

        viewer.RefreshView (updated);
      }
    }
    catch (Exception ex) {
      Diagnostics2.Log.Error(ex, "failed to update live variables");
    }
  }

  NodeGraphData CreateGraphData (string id) { return new NodeGraphData (this); }
  public bool HasNoGraphs {
    get { return ((uk3)Viewer).k; }
  }

  public bool SuspendGraphUpdating {
    get { return suspendGraphUpdating; }
    // Pausing drops the hint label; resuming shows it and clears the selection and live state.
    set {
      suspendGraphUpdating = value;

      viewer.OverrideLabel = value ? null : "Double-click now to pause graph and enable data hints";
      if (!value) {
        viewer.ClearSelection ();
        viewer.ResetLiveState ();
      }
      OnPropertyChanged (nameof (SuspendGraphUpdating));
    }
  }
  public bool ShowGraphArea {
    get { return showGraphArea; }
    // Hiding stores the current height before switching to Auto; showing restores the stored one.
    set {
      showGraphArea = value;
      OnPropertyChanged (nameof (ShowGraphArea));
      if (value)
        GraphRowHeight = savedGraphRowHeight;
      else {
        savedGraphRowHeight = GraphRowHeight;
        GraphRowHeight = System.Windows.GridLength.Auto;
      }
    }
  }

  public ScaleMode ScaleMode {
    get { return scaleMode; }
    set {
      scaleMode = value;
      OnPropertyChanged (nameof (ScaleMode));
      // A null value yields default(sn1). Only the sn1.f mode passes its MinValue and MaxValue as
      // bounds; every other mode clears them with NaN.
      sn1 mode = value != null ? (sn1)value.Type : default (sn1);
      Viewer.AlwaysShowZeroY = mode == sn1.b;
      ((uk3)Viewer).s = mode == sn1.c || mode == sn1.a;
      Viewer.z1 = mode == sn1.a;

      if (mode == sn1.f)
        this.viewer.SetOverrideBounds (value.MinValue, value.MaxValue);
      else
        this.viewer.SetOverrideBounds (double.NaN, double.NaN);
    }
  }

  public System.Windows.GridLength GraphRowHeight {
    get { return graphRowHeight; }
    set {
      graphRowHeight = value;
      OnPropertyChanged (nameof (GraphRowHeight));
    }
  }
  public bool CanZoomOut {
    get { return canZoomOut; }
    set {
      canZoomOut = value;
      OnPropertyChanged (nameof (CanZoomOut));
    }
  }
  public bool LockScale {
    get { return viewer.BoundsLocked; }
    set {
      viewer.BoundsLocked = value;
      OnPropertyChanged (nameof (LockScale));
    }
  }
  public bool ShowLegend {
    get { return Viewer.c; }
    set {
      // Writes the setting and saves it on every change, so the choice persists.
      Viewer.c = AppHost.ActionRunner.Settings.Embedded.LiveVariables.ShowLegend = value;
      AppHost.ActionRunner.Settings.Save ();
      OnPropertyChanged (nameof (ShowLegend));
    }
  }
  public IEnumerable<IScalarLiveWatchNode> PlottedNodes {
    // Series without a NodeGraphData, or whose node has been cleared, are skipped.
    get { return ((uk3)viewer).a.Select (s => (s.f1 as NodeGraphData)?.Node).WhereNotNull (); }
  }

  public void LoadSettings (jz1 settings)
  {
    var visualSettings = settings.b_2 ();
    this.viewer.ApplyVisualSettings (visualSettings);
  }

  /// <summary>
  /// The owner is stored for OnGraphHandleDisposed. Series no longer held by their NodeGraphData
  /// are skipped; every other series gets a_2 set to true when the owner has no handle on it.
  /// </summary>
  public void RefreshSelectedState (object owner)
  {
    selectedOwner = owner;
    foreach (var i in ((uk3)viewer).a.ToArray ()) {
      var data = i.f1 as NodeGraphData;
      if (data != null && data.series == i)
        i.a_2 = !data.IsOwnedBy (owner);
    }
  }
  /// <summary>
  /// Sample store and series binding for one node. Sampling appends to samples and drawing reads
  /// them, so every access takes the samples lock.
  /// </summary>
  class NodeGraphData: IScalarVariableGraphData, ValueTimeline
  {
    public uk3.q series;
    /// <summary>
    /// Index of the first sample not yet added to series.
    /// </summary>
    public int nextPointIndex;
    List<SimpleGraphValue> samples = new List<SimpleGraphValue> ();
    LiveWatchPlotter owner;
    public Color color;
    IScalarLiveWatchNode node;
    readonly HashSet<object> owners = new HashSet<object> ();
    DateTime lastTimestamp;
    HashSet<GraphHandle> handles = new HashSet<GraphHandle> ();

    public NodeGraphData (LiveWatchPlotter owner) { this.owner = owner; }
    public IScalarLiveWatchNode Node {
      get { return node; }
      private set { node = value; }
    }
    public ILiveWatchFormatter Formatter {
      get { return Node?.SelectedFormatter; }
    }

    /// <summary>
    /// Returns the first sample whose Msec equals point.c truncated to int, or null when there is
    /// none or the formatter lacks IDeprecatedLiveWatchFormatter.
    /// </summary>
    public ITimeStamp LookupValue (SamplePoint point)
    {
      var formatter = Node?.SelectedFormatter as IDeprecatedLiveWatchFormatter;
      if (formatter == null)
        return null;

      lock (samples) {
        foreach (var i in samples) {
          if (i.Msec == (int)point.c)
            return new FormattedSample (formatter, i);
        }
      }

      return null;
    }

    /// <summary>
    /// Both ends are truncated and inclusive: 1000.7 to 2000.2 selects Msec 1000 through 2000.
    /// </summary>
    public object[] GetValues (double start, double end)
    {
      var result = new List<object> ();
      var formatter = Node?.SelectedFormatter as IDeprecatedLiveWatchFormatter;
      if (formatter != null) {
        lock (samples) {
          foreach (var i in samples) {
            if (i.Msec >= (int)start && i.Msec <= (int)end)
              result.Add (i.ToNumber (formatter));
          }
        }
      }
      return result.ToArray ();
    }

    internal IScalarVariableGraphHandle CreateHandle (IScalarLiveWatchNode node, object handleOwner)
    {
      var handle = new GraphHandle (this, node, handleOwner);
      lock (handles)
        handles.Add (handle);
      lock (owners)
        owners.Add (handleOwner);
      // The node passed most recently becomes the one sampled.
      Node = node;
      return handle;
    }

    void ReleaseHandle (GraphHandle handle, object handleOwner)
    {
      lock (this.owners)
        owners.Remove (handleOwner);
      lock (handles) {
        this.handles.Remove (handle);

        // Falls back to some remaining handle's node, in HashSet order, or null when none remain,
        // which stops SampleValue.
        this.Node = this.handles.FirstOrDefault ()?.node;
      }
      // With the last handle gone the series is removed but the samples stay, ready to be replayed
      // if the node is plotted again.
      if (handles.Count == 0) {
        owner.colorPool.l (color);
        if (this.series != null)
          owner.Viewer.c1 (series);
        series = null;
        if (((uk3)owner.Viewer).k)
          owner.ShowGraphArea = false;
        owner.OnPropertyChanged (nameof (owner.HasNoGraphs));
      }
    }

    public void SampleValue (LiveWatchUpdateTracker tracker)
    {
      var n = this.Node;
      if (n == null)
        return;

      var v = tracker.GetValue (n);

      // An unchanged timestamp means no new reading, so the sample would be a duplicate.
      if (v.Timestamp == lastTimestamp || v.Value == null)
        return;

      lastTimestamp = v.Timestamp;
      lock (this.samples) {
        this.samples.Add (new SimpleGraphValue (owner.GetElapsedMilliseconds (v.Timestamp), v.Timestamp, v.Value));
      }
    }

    public bool FlushPendingPoints ()
    {
      var formatter = this.Node?.SelectedFormatter;
      var graph = this.series;
      // Without a formatter or series the samples stay pending and are drawn by a later call.
      if (formatter == null || graph == null)
        return false;
      lock (this.samples) {
        if (nextPointIndex >= this.samples.Count)
          return false;

        while (nextPointIndex < this.samples.Count) {
          // A sample that fails to convert is logged and skipped, so it doesn't hold back the
          // rest.
          try {
            graph.c1.AddSimple (this.samples [nextPointIndex].Msec, formatter.ToNumber (this.samples [nextPointIndex].RawValue));
          }
          catch (Exception ex) {
            Diagnostics2.Log.Error(ex, "failed to update live watch");
          }
          this.nextPointIndex++;
        }

        // True once any pending sample was processed, even if every conversion failed.
        return true;
      }
    }

    public SimpleGraphValue [] ExportAllData ()
    {
      lock (this.samples)
        return samples.ToArray ();
    }

    public bool IsOwnedBy (object handleOwner) { lock (owners) return owners.Contains (handleOwner); }
    public class GraphHandle: IScalarVariableGraphHandle, IDisposable
    {
      NodeGraphData graphData;
      readonly object owner;
      public readonly IScalarLiveWatchNode node;
      public GraphHandle (NodeGraphData graphData, IScalarLiveWatchNode node, object owner)
      {
        this.graphData = graphData;
        this.owner = owner;
        this.node = node;
      }
      public System.Drawing.Color Color {
        get { return graphData.color; }
      }

      /// <summary>
      /// Interlocked.Exchange lets only the first Dispose release the handle; later calls see null
      /// and do nothing. The plotter is read before the reference is cleared.
      /// </summary>
      public void Dispose ()
      {
        var plotter = graphData?.owner;
        var data = System.Threading.Interlocked.Exchange (ref graphData, null);
        data?.ReleaseHandle (this, owner);
        if (plotter != null)
          plotter.OnGraphHandleDisposed (owner);
      }
    }

    class FormattedSample: ITimeStamp
    {
      IDeprecatedLiveWatchFormatter formatter;
      SimpleGraphValue value;

      public FormattedSample (IDeprecatedLiveWatchFormatter formatter, SimpleGraphValue value)
      {
        this.formatter = formatter;
        this.value = value;
      }

      public string TimeLabel {
        get {
          TimeSpan d = TimeSpan.FromMilliseconds (value.Msec);
          // Example: Msec 83456 gives "Time: 01:23.456".
          return string.Format ("Time: {0:d2}:{1:d2}.{2:d3}", (int)d.TotalMinutes, d.Seconds, d.Milliseconds);
        }
      }

      public object AsNumber {
        get { return value.ToNumber (formatter); }
      }

      public double MillisecondsElapsedFrom (ITimeStamp other)
      {
        var o = other as FormattedSample;
        if (o != null)
          return this.value.Msec - o.value.Msec;
        // Only another FormattedSample can be compared; any other type yields NaN.
        return double.NaN;
      }

      public override string ToString ()
      {
        return formatter.FormatValue (value.RawValue);
      }
    }
  }
}
