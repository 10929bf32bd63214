/*
 * Checks graph layout helpers: how axis grid lines are chosen, a series' value range and index
 * search over a window, a graph document following its timelines, and range functions over a
 * selection. PointSeries is an array-backed series shared by the series tests.
 */
using System.Linq;
using GardaTec.Graphs;
using Xunit;

public class GraphLayoutTests
{
    [Fact]
    public void AxisGridLinesSnapToPreferredStepsAndEndAtTheMaximum()
    {
        var document = new PlacedGraphDocument(null);
        // 400 px at 50 px spacing asks for a step of 0.125, which snaps up to 0.2.
        var lines = default(GraphPaddings).ComputeAdvancedGridLines(document, new ValueRange(0, 1), 400, 50, null, out int places);
        // A 0.2 step needs one decimal place.
        Assert.Equal(1, places);
        // Commas are replaced because label text follows the current culture's decimal separator.
        Assert.Equal(new[] { "0.0", "0.2", "0.4", "0.6", "0.8", "1.0" }, lines.Select(l => l.Text.Replace(',', '.')).ToArray());

        // A NaN range gives no grid lines at all (null).
        Assert.Null(default(GraphPaddings).ComputeAdvancedGridLines(document, new ValueRange(double.NaN, double.NaN), 400, 50, null, out _));
    }
}

public class SeriesRangeTests
{
    /// <summary>
    /// X and Y arrays are indexed together, and Length comes from X alone.
    /// </summary>
    class PointSeries : GardaTec.Graphs.Backend.ConnectionInfo
    {
        readonly double[] _X, _Y;
        public PointSeries(double[] x, double[] y) { _X = x; _Y = y; }
        public int Length => _X.Length;
        public double GetX(int index) => _X[index];
        public double GetY(int index) => _Y[index];
    }

    [Fact]
    public void ValueRangeOfAWindowTakesTheLinesEnteringAndLeavingIt()
    {
        // The sample at x=2 is NaN (a gap) and is skipped by the search.
        var series = new PointSeries(new[] { 0.0, 1, double.NaN, 3, 4, 5 }, new[] { -10.0, 2, 99, 3, 1, 50 });
        // 2.5 lies between x=1 (index 1) and x=3 (index 3), and the NaN x at index 2 is passed
        // over, so index 1 is returned.
        Assert.Equal(1, series.FindLastIndexBelow(2.5));

        var range = series.GetValueRange(new ValueRange(2.5, 3.5)).Value;
        // The last point before the window (y=2) and the first one after it (y=1) count; the
        // points further out (-10, 50) do not.
        Assert.Equal(1, range.Min);
        // The max comes from the one point inside the window (x=3, y=3). The 99 at the NaN gap
        // does not count.
        Assert.Equal(3, range.Max);

        // Values that are all equal (both 7) give null rather than a zero-height range.
        Assert.Null(new PointSeries(new[] { 0.0, 1 }, new[] { 7.0, 7 }).GetValueRange(new ValueRange(0, 1)));
    }

    [Fact]
    public void TheGraphDocumentFollowsItsTimelinesAndShowsTheTrailingWindow()
    {
        var timeline = new GardaTec.Graphs.Backend.TimelineManager(null, true);
        var document = new PlacedGraphDocument(timeline);
        // One band exists from the start, for the timeline's default handle. With no data
        // attached, the bounds are bad.
        Assert.Single(document.Bands);
        Assert.True(document.HorizontalDataBounds.IsBad);

        // The NaN x is ignored, so the bounds run from 10 to 100.
        var attachment = timeline.DefaultHandle.Attach(new PointSeries(new[] { double.NaN, 10.0, 50, 100 }, new[] { 0.0, 1, 2, 3 }), null);
        Assert.Equal(10, document.HorizontalDataBounds.Min);
        Assert.Equal(100, document.HorizontalDataBounds.Max);

        // A forced range of (30, NaN) shows the last 30 units of the data.
        document.ForcedXRange = new ValueRange(30, double.NaN);
        // 100 - 30 = 70.
        Assert.Equal(70, document.ComputeDisplayedXRange().Min);
        Assert.Equal(100, document.ComputeDisplayedXRange().Max);

        timeline.AddHandle();
        // Adding a handle adds a band, and detaching the only series makes the bounds bad again.
        Assert.Equal(2, document.Bands.Length);
        attachment.Dispose();
        Assert.True(document.HorizontalDataBounds.IsBad);
    }

    [Fact]
    public void RangeFunctionsCoverTheSelectedSamplesOfTheEnabledFunctionsOnly()
    {
        var preferences = new ObservableValue2<ZalmeZa.Debugging.DebuggerGraphPreferences>();
        preferences.Current.EnabledRangeFunctions = "max;average";
        var overlays = new GardaTec.Debugging.ToolWindows.GraphOverlayHelper(new GraphHost(null, null, preferences));

        var timeline = new GardaTec.Graphs.Backend.TimelineManager(null, true);
        timeline.DefaultHandle.Attach(new PointSeries(new[] { 0.0, 1, 2, 3, 4 }, new[] { 10.0, 2, double.NaN, 6, 100 }), null);
        var document = new PlacedGraphDocument(timeline);
        var band = document.Bands[0];
        // Selected from right to left: X 3 down to 1 (the NaN sample at 2 is skipped).
        document.Selection.SelectionStart = new PlacedGraphDocument.PlacedPoint(new System.Windows.Point(), 3, 0, band);
        document.Selection.SelectionEnd = new PlacedGraphDocument.PlacedPoint(new System.Windows.Point(), 1, 0, band);
        // The point (-1, -1) is passed with the document.
        overlays.UpdateOverlayModels(new UpdateGraphOverlayModelsEventArgs(document, new System.Windows.Point(-1, -1)));

        var results = overlays.RangeFunctions.Wrappers.ToDictionary(w => w.ID, w => w.Result);
        // The samples from x=1 to x=3 inclusive are 2 and 6, after skipping the NaN. So max is 6
        // and average is (2+6)/2 = 4. The 10 and 100 lie outside the selection.
        Assert.Equal(6, results["max"]);
        Assert.Equal(4, results["average"]);
        // "min" is not in the enabled list, so it has no result.
        Assert.Null(results["min"]);

        overlays.RangeFunctions.Wrappers.First(w => w.ID == "min").IsEnabled = true;
        // Enabling a wrapper writes it back into the preferences. The names are sorted before
        // comparing, so only the set of names matters.
        Assert.Equal("max;average;min".Split(';').OrderBy(x => x), preferences.Current.EnabledRangeFunctions.Split(';').OrderBy(x => x));
    }
}
