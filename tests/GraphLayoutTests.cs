using System.Linq;
using GardaTec.Graphs;
using Xunit;

public class GraphLayoutTests
{
    [Fact]
    public void AxisGridLinesSnapToPreferredStepsAndEndAtTheMaximum()
    {
        var document = new PlacedGraphDocument();
        // 400 px at 50 px spacing asks for a step of 0.125, which snaps up to 0.2.
        var lines = default(GraphPaddings).ComputeAdvancedGridLines(document, new ValueRange(0, 1), 400, 50, null, out int places);
        Assert.Equal(1, places);
        Assert.Equal(new[] { "0.0", "0.2", "0.4", "0.6", "0.8", "1.0" }, lines.Select(l => l.Text.Replace(',', '.')).ToArray());

        Assert.Null(default(GraphPaddings).ComputeAdvancedGridLines(document, new ValueRange(double.NaN, double.NaN), 400, 50, null, out _));
    }
}
