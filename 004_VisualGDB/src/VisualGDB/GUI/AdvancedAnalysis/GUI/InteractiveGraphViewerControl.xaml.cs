/*
 * Plots each column of a comma-separated file as a line graph in a Windows Forms
 * LiveVariablesViewer hosted inside a WPF pane. The control creates a ControllerImpl, which owns
 * the viewer and keeps the file's lines. LoadCSVFile stores those lines and RebuildGraphs turns
 * the header into series names and each later row into points, adding one coloured graph per
 * series. FirstColumnIsTime re-parses everything from the stored lines. The time multiplier,
 * decimals and minutes format only ask the viewer to rescale and are applied when X labels are
 * formatted. Each GraphData keeps every cell's original text keyed by its X, so the viewer can
 * look a sample up and show it as written.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
    /// <summary>
    /// Interaction logic for InteractiveGraphViewerControl.xaml
    /// </summary>
    public partial class InteractiveGraphViewerControl : UserControl, GalleRio.GUI.IViewerPaneControl
    {
        public ControllerImpl Controller { get; }
        /// <summary>
        /// The controller, and with it the viewer, must exist before the host's child is set, and
        /// winformsHost only exists once InitializeComponent has run.
        /// </summary>
        public InteractiveGraphViewerControl()
        {
            Controller = new ControllerImpl();
            InitializeComponent();
            winformsHost.Child = Controller.Viewer;
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            Dialogs2.SafeInvoke(Controller.ZoomOut, false);
        }

        public void LoadDocument(string document)
        {
            // The whole file is read into memory at once, and exceptions from reading or from
            // RebuildGraphs reach the caller.
            Controller.LoadCSVFile(File.ReadAllLines(document));
        }

        public void Close()
        {
        }

        public class ControllerImpl : ObservableBase, ChartHost
        {
            /// <summary>
            /// Offers twelve choices, 0 through 11, used as the digit count for TimeDecimals.
            /// </summary>
            public int[] DecimalsOptions { get; } = Enumerable.Range(0, 12).ToArray();

            /// <summary>
            /// Holds one data column. RawGraph receives the plotted points. The dictionary maps
            /// each X to the cell text, time label and row, so a row with a repeated X replaces the
            /// earlier entry.
            /// </summary>
            class GraphData : ValueTimeline
            {
                public Series RawGraph = new Series();
                Dictionary<double, RawValue> _OriginalValuesAsWritten = new Dictionary<double, RawValue>();
                private ControllerImpl _Controller;
                private bool _HasMeaningfulTimes;
                /// <summary>
                /// Set by Display; Tag links the handle back to this object.
                /// </summary>
                internal LiveVariablesViewer.GraphHandle DisplayedGraph;

                public GraphData(ControllerImpl controllerImpl, bool firstColumnIsTime, string name)
                {
                    _Controller = controllerImpl;
                    _HasMeaningfulTimes = firstColumnIsTime;
                    Name = name;
                }

                struct RawValue
                {
                    public readonly string OriginalText, TimeText;
                    public readonly int OriginalLine;
                    public readonly double Value;

                    public RawValue(string originalText, string timeText, int originalLine, double value)
                    {
                        OriginalText = originalText;
                        OriginalLine = originalLine;
                        Value = value;
                        TimeText = timeText;
                    }
                }

                /// <summary>
                /// Exposes a looked-up sample to the viewer. It uses the multiplier in force when
                /// the wrapper was created to turn X into seconds.
                /// </summary>
                class ValueWrapper : ITimeStamp
                {
                    RawValue _V;
                    readonly bool _HasMeaningfulTimes;
                    double _Seconds;

                    public ValueWrapper(ControllerImpl controller, double time, RawValue v, bool hasMeaningfulTimes)
                    {
                        _V = v;
                        _HasMeaningfulTimes = hasMeaningfulTimes;
                        // Example: X of 2500 with a multiplier of 0.001 gives 2.5 seconds.
                        _Seconds =  time * controller._TimeMultiplier;
                        TimeLabel = v.TimeText;
                    }

                    public object AsNumber
                    {
                        get
                        {
                            return _V.Value;
                        }
                    }

                        
                    public string TimeLabel { get; }

                    /// <summary>
                    /// Returns NaN when the first column is not time, since X is then just a row
                    /// index, or when the other stamp is another type. Example: 2.5 s minus 1.0 s
                    /// gives 1500 ms.
                    /// </summary>
                    public double MillisecondsElapsedFrom(ITimeStamp val)
                    {
                        if (!_HasMeaningfulTimes)
                            return double.NaN;

                        var typed = val as ValueWrapper;
                        if(typed != null)
                            return (_Seconds - typed._Seconds) * 1000;
                        return double.NaN;
                    }

                    public override string ToString()
                    {
                        return _V.OriginalText;
                    }
                }

                /// <summary>
                /// Scans every stored sample with inclusive bounds and returns the parsed doubles,
                /// boxed, in dictionary enumeration order.
                /// </summary>
                public object[] GetValues(double left, double right)
                {
                    var result = new List<object>();
                    foreach(var v in _OriginalValuesAsWritten)
                    {
                        if (v.Key >= left && v.Key <= right)
                            result.Add(v.Value.Value);
                    }

                    return result.ToArray();
                }

                /// <summary>
                /// Needs an exact match on X, so a point between samples yields null.
                /// </summary>
                public ITimeStamp LookupValue(SamplePoint point)
                {
                    RawValue v;
                    if (_OriginalValuesAsWritten.TryGetValue(point.X, out v))
                        return new ValueWrapper(_Controller, point.X, v, _HasMeaningfulTimes);
                    return null;
                }

                public string Name { get; }

                internal void Display(LiveVariablesViewer viewer, Color adjustedColor)
                {
                    // Draws the line at width 2 under the column's header name.
                    DisplayedGraph = viewer.AddGraph(RawGraph, adjustedColor, 2, Name);
                    DisplayedGraph.Tag = this;
                }

                public void AddPoint(double time, string timeText, int originalLine, string originalText)
                {
                    double val;
                    // Blank or non-numeric cells are skipped, leaving gaps in the series. Parsing
                    // uses the current culture.
                    if (!double.TryParse(originalText, out val))
                        return;

                    RawGraph.AddSimple(time, val);
                    _OriginalValuesAsWritten[time] = new RawValue(originalText, timeText, originalLine, val);
                }
            }

            private bool _CanZoomOut;

            public bool CanZoomOut
            {
                get
                {
                    return this._CanZoomOut;
                }
                set
                {
                    this._CanZoomOut = value;
                    this.OnPropertyChanged("CanZoomOut");
                }
            }

            private bool _FirstColumnIsTime = true;
            public bool FirstColumnIsTime
            {
                get
                {
                    return this._FirstColumnIsTime;
                }
                set
                {
                    // Changing it re-parses the stored lines, so the set of series and their X
                    // values both change.
                    this._FirstColumnIsTime = value;
                    this.OnPropertyChanged("FirstColumnIsTime");
                    RebuildGraphs();
                }
            }

            /// <summary>
            /// These options store nothing themselves. They read and write the viewer's own
            /// settings directly and then raise change notification.
            /// </summary>
            public bool AlwaysShowZero
            {
                get
                {
                    return Viewer.AlwaysShowZeroY;
                }
                set
                {
                    Viewer.AlwaysShowZeroY = value;
                    OnPropertyChanged();
                }
            }

            public bool ScaleIndependently
            {
                get
                {
                    return Viewer.ScaleLineGraphsIndependently;
                }
                set
                {
                    Viewer.ScaleLineGraphsIndependently = value;
                    OnPropertyChanged();
                }
            }

            public bool ShowGraphsInSeparateBands
            {
                get
                {
                    return Viewer.ShowGraphsInSeparatedBands;
                }
                set
                {
                    Viewer.ShowGraphsInSeparatedBands = value;
                    OnPropertyChanged();
                }
            }

            public bool ShowLegend
            {
                get
                {
                    return Viewer.ShowLegend;
                }
                set
                {
                    Viewer.ShowLegend = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Factor that turns raw X values into seconds. It is used by the X formatter and by
            /// ValueWrapper.
            /// </summary>
            private double _TimeMultiplier = 1;
            private string _TimeMultiplierAsEntered;

            /// <summary>
            /// The text as typed is kept, so the box shows it even when it does not parse. Only
            /// parsable text replaces the factor and rescales the viewer, so bad input keeps the
            /// previous factor. Example: "0.001" makes an X of 1500 read as 1.5 s.
            /// </summary>
            public string TimeMultiplier
            {
                get
                {
                    return _TimeMultiplierAsEntered ?? this._TimeMultiplier.ToString();
                }
                set
                {
                    _TimeMultiplierAsEntered = value;
                    double val;
                    if(double.TryParse(value, out val))
                    {
                        this._TimeMultiplier = val;
                        Viewer.UpdateScaling();
                    }
                    OnPropertyChanged();
                }
            }

            private int _TimeDecimals;

            /// <summary>
            /// Only affects labels when ShowTimeAsMinutesAndSeconds is off.
            /// </summary>
            public int TimeDecimals
            {
                get
                {
                    return this._TimeDecimals;
                }
                set
                {
                    this._TimeDecimals = value;
                    OnPropertyChanged();
                    Viewer.UpdateScaling();
                }
            }


            private bool _ShowTimeAsMinutesAndSeconds = true;
            public bool ShowTimeAsMinutesAndSeconds
            {
                get
                {
                    return this._ShowTimeAsMinutesAndSeconds;
                }
                set
                {
                    this._ShowTimeAsMinutesAndSeconds = value;
                    OnPropertyChanged();
                    Viewer.UpdateScaling();
                }
            }

            internal readonly LiveVariablesViewer Viewer;
            /// <summary>
            /// Kept so that option changes can rebuild the graphs without reading the file again.
            /// </summary>
            private string[] _CSVLines;
            readonly GraphColorProvider _GraphColorProvider = new GraphColorProvider();

            public ControllerImpl()
            {
                // Passes itself as the chart host and starts with the legend shown.
                Viewer = new LiveVariablesViewer(this) { ShowLegend = true };
                Viewer.FormatXValue += interactiveGraphViewer1_FormatXValue;
                Viewer.FormatYValue += interactiveGraphViewer1_FormatYValue;
                var menu = new System.Windows.Forms.ContextMenu();
                menu.MenuItems.Add("Zoom into selection").Click += (s, e) =>
                {
                    // Turns the range band currently marked on the chart into the selection.
                    Viewer.SetSelection(Viewer.RangeBand.Left, Viewer.RangeBand.Right);
                };
                Viewer.ContextMenu = menu;
            }

            private void RebuildGraphs()
            {
                // The colour provider is reset and reloaded from the settings palette, so each
                // rebuild gives the columns the same colours in the same order.
                _GraphColorProvider.Reset();
                _GraphColorProvider.Colors = VisualGDBSettings.ParseColorList(AppHost.ActionRunner.Settings.Embedded.LiveVariables.DefaultColors).ToList();

                // Clears the graphs from any previous build before new ones are added.
                Viewer.Reset();

                // The header is split on every comma with no quote handling, and names keep their
                // surrounding spaces.
                var allNames = _CSVLines?.TryGet(0)?.Split(',') ?? new string[0];
                if (allNames.Length == 0)
                    throw new Exception("The CSV file contains no columns");
                // With a time column, its header gives no graph, so data cell i belongs to graph
                // i-1.
                var allGraphs = allNames.Skip(FirstColumnIsTime ? 1 : 0).ArraySelect(c => new GraphData(this, FirstColumnIsTime, c));

                for (int line = 1; line < _CSVLines.Length; line++)
                {
                    var cells = _CSVLines[line].Split(',');
                    if(FirstColumnIsTime)
                    {
                        if (cells.Length >= 1)
                        {
                            double t;
                            // A plain number is used as given. Otherwise the cell may be a
                            // TimeSpan, which is stored in seconds. A row whose first cell is
                            // neither is skipped entirely.
                            if (!double.TryParse(cells[0].Trim(), out t))
                            {
                                TimeSpan ts;
                                // Example: "00:01:30" is not a plain number but parses as a
                                // TimeSpan, giving t = 90.
                                if (!TimeSpan.TryParse(cells[0].Trim(), out ts))
                                    continue;
                                t = ts.TotalSeconds;
                            }

                            for (int i = 1; i < cells.Length; i++)
                                allGraphs.TryGet(i-1)?.AddPoint(t, $"Time: {cells[0]} (line #{line+1})", line, cells[i].Trim());
                        }
                    }
                    else
                    {
                        for (int i = 0; i < cells.Length; i++)
                            allGraphs.TryGet(i)?.AddPoint(line - 1, $"Line #{line+1}", line, cells[i].Trim());
                    }
                }

                for (int i = 0; i < allGraphs.Length; i++)
                {
                    // Each palette colour is passed through ContrastColor before use, and graphs
                    // are added in column order.
                    var color = Viewer.ContrastColor(_GraphColorProvider.NextColor());
                    allGraphs[i].Display(Viewer, color);
                }
            }

            public void ZoomOut()
            {
                // Zooming out means dropping the selection so the full range shows again.
                Viewer.ClearSelection();
            }

            public VisualGDB.GUI.AdvancedAnalysis.LiveWatch.ICheckableFunction[] RangeFunctions => Viewer.RangeFunctions;

            private void interactiveGraphViewer1_FormatXValue(object Sender, double Value, ref string FormattedValue)
            {
                // Example: Value 125.7 with multiplier 1 gives 125.7 s. Truncation makes that 125,
                // shown as "02:05". Minutes are not wrapped, so 3725 s shows "62:05".
                double seconds = Value * _TimeMultiplier;
                if(ShowTimeAsMinutesAndSeconds)
                {
                    int seconds_i = (int)seconds;
                    int minutes = seconds_i / 60;
                    int seconds_only = seconds_i % 60;
                    FormattedValue = string.Format("{0:d2}:{1:d2}", minutes, seconds_only);
                }
                else
                {
                    // Zero decimals means default formatting rather than "f0", so 1.25 shows as
                    // "1.25", not "1".
                    if (TimeDecimals == 0)
                        FormattedValue = string.Format("{0}", seconds);
                    else
                        FormattedValue = string.Format("{0:f" + TimeDecimals.ToString() + "}", seconds);
                }
            }

            private void interactiveGraphViewer1_FormatYValue(object Sender, double Value, ref string FormattedValue)
            {
                FormattedValue = Value.FormatAsEngineeringUnits();
            }

            public void LoadCSVFile(string[] lines)
            {
                // Replaces any earlier file's lines before the graphs are rebuilt from scratch.
                _CSVLines = lines;
                RebuildGraphs();
            }
        }

    }
}
