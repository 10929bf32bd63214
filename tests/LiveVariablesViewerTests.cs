/*
 * Drives the live variables graph under an X display. A three-point series is plotted, mouse
 * events are sent to the control's protected handlers by reflection, and the test checks the
 * marker text, the range band and the host's zoom-out flag. Application settings turn on a max
 * range function through a console action runner, and the previous runner is restored afterwards.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VisualGDB;
using Xunit;

[Collection("AppHost")]
public class LiveVariablesViewerTests : IClassFixture<XDisplayFixture>
{
    readonly XDisplayFixture _Display;

    public LiveVariablesViewerTests(XDisplayFixture display)
    {
        _Display = display;
    }

    class Host : ChartHost
    {
        public bool CanZoomOut { get; set; }
    }

    // Times in milliseconds, values as plotted.
    class Timeline : ValueTimeline
    {
        readonly Series _Series;
        public Timeline(Series series) { _Series = series; }
        public string Name => "v";
        /// <summary>
        /// Returns the Y values of samples whose time lies within left..right, with both ends
        /// included.
        /// </summary>
        public object[] GetValues(double left, double right) => _Series.Samples.Where(p => p.X >= left && p.X <= right).Select(p => (object)p.Y).ToArray();
        public ITimeStamp LookupValue(SamplePoint point) => new Stamp(point);

        class Stamp : ITimeStamp
        {
            readonly SamplePoint _Point;
            public Stamp(SamplePoint point) { _Point = point; }
            public object AsNumber => _Point.Y;
            public string TimeLabel => null;
            /// <summary>
            /// Elapsed time is the difference of the two samples' X values, in milliseconds.
            /// </summary>
            public double MillisecondsElapsedFrom(ITimeStamp other) => _Point.X - ((Stamp)other)._Point.X;
            public override string ToString() => _Point.Y.ToString();
        }
    }

    static void Mouse(Control control, string handler, MouseButtons button, int x)
    {
        // OnMouseDown and OnMouseMove are protected, so they are invoked by name; y is fixed at
        // 100 and only x varies.
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(control, new object[] { new MouseEventArgs(button, 1, x, 100, 0) });
    }

    [Fact]
    public void AClickAnchorsAPointAndTheCursorThenShowsTheDifferenceRateAndCheckedRangeFunctions()
    {
        Assert.True(_Display.Available, "an X display (Xvfb) is needed for the graph control");
        var previousRunner = AppHost.ActionRunner;
        var settings = new VisualGDBSettings();
        settings.Embedded.LiveVariables.RangeFunctions = "max";
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, settings);
        try
        {
            var host = new Host();
            var viewer = new LiveVariablesViewer(host) { Size = new System.Drawing.Size(400, 300) };
            var series = new Series();
            series.AddSimple(0, 1);
            series.AddSimple(1000, 3);
            series.AddSimple(2000, 7);
            viewer.AddGraph(series, System.Drawing.Color.Red, 2, "v").Tag = new Timeline(series);

            // Left edge: time 0; right edge: time 2000.
            Mouse(viewer, "OnMouseDown", MouseButtons.Left, 0);
            // x = 399 is the right edge of the 400-pixel-wide control, at time 2000.
            Mouse(viewer, "OnMouseMove", MouseButtons.None, 399);
            Assert.False(viewer.LiveMarker.Hidden);
            // Δt = 2000 − 0, ΔY = 7 − 1 = 6, rate = 6 / 2 s = 3.00/sec, and the max over the range
            // is 7.
            Assert.Equal("v\nΔt=2000 msec\nΔY=6\nrate=3.00/sec\nmax = 7", viewer.LiveMarker.Text);
            Assert.True(viewer.RangeBand.Visible);
            Assert.Equal(new[] { 0.0, 2000.0 }, new[] { viewer.RangeBand.Left, viewer.RangeBand.Right });

            // A selection enables zoom-out in the host, and clearing it disables zoom-out again.
            viewer.SetSelection(500, 1500);
            Assert.True(host.CanZoomOut);
            viewer.ClearSelection();
            Assert.False(host.CanZoomOut);
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
        }
    }
}
