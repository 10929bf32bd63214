/*
 * Checks that an array variable, given as a tree of DataNode fakes, becomes a static-array series
 * plotted against element index. The unreadable element is left out and counted. ChildList.Raise
 * fires the change event that makes the series source read the elements.
 */
using System;
using System.Threading;
using GardaTec.Graphs.Backend;
using Xunit;

public class GraphSeriesTests
{
    class ChildList : ChildCollection
    {
        public DataNode[] Children { get; set; }
        public event EventHandler<ChildrenChangedArgs> ChildrenChanged;
        public void Raise(bool preliminary) => ChildrenChanged?.Invoke(this, new ChildrenChangedArgs(preliminary));
    }

    class Node : DataNode
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Type { get; set; }
        public DataValue Value { get; set; }
        ChildCollection DataNode.Children => Children;
        public ChildList Children { get; set; }
        public RequestFlags RequestedFields { get; set; }
        public event EventHandler<ValueChangedArgs> Changed;
    }

    /// <summary>
    /// A null sample gets the text "??".
    /// </summary>
    static Node Element(ScalarSample sample, DebugOptions flags = DebugOptions.None) => new Node { Value = new ScalarValue(sample, sample?.ToDouble().ToString() ?? "??", flags) };

    [Fact]
    public void AnArrayIsPlottedAgainstItsIndexAndUnreadableElementsAreCounted()
    {
        var elements = new[] { Element(new ScalarSample(5, 4, false)), Element(null, DebugOptions.Unreadable), Element(new ScalarSample(-2.5)) };
        var array = new Node { Name = "samples", Value = new ScalarValue(null, "{...}", DebugOptions.IsArray), Children = new ChildList { Children = elements } };
        // The IsArray option on the value makes the node a static array.
        Assert.Equal(SeriesSourceFactory.SeriesKindNames.StaticArrayName, SeriesSourceFactory.GetSeriesKind(array, false));

        using (var reported = new ManualResetEventSlim())
        using (var source = SeriesSourceFactory.CreateSeries(array, null, null, null, false))
        {
            // Waits for status text starting "2/3", matching two usable elements out of three.
            source.StateChanged += (s, e) => { if (source.Options?.Text?.StartsWith("2/3") == true) reported.Set(); };
            array.Children.Raise(false);
            // Reading happens off the test thread, so the test waits, for up to 30 seconds.
            Assert.True(reported.Wait(30000));

            // Every element, including the unreadable one, had its data requested.
            Assert.All(elements, e => Assert.True((e.RequestedFields & RequestFlags.Data) != 0));
            var series = source.Connection;
            Assert.Equal(2, series.Length);
            Assert.Equal(new DataPoint(0, 5), series.GetPoint(0));
            // X is the element index, so the third element plots at 2 and index 1 is missing.
            Assert.Equal(new DataPoint(2, -2.5), series.GetPoint(1));
            Assert.Equal("samples", ((NamedSeries)series).Name);
        }
    }
}
