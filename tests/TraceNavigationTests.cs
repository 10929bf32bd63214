/*
 * Tests step navigation over a trace using a fake source of six events that alternate between two
 * tracepoints, and spans that list one tracepoint's events the way the event list's filter passes
 * them in. Each check builds a navigator with TraceNavigation.CreateStepNavigator, choosing a
 * frame filter and an optional start event. Walk then steps the navigator until it returns null.
 * The checks cover every event in both directions, one tracepoint's events, two tracepoints
 * together, a start after a found event, and an empty tracepoint list, which throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using Xunit;
using ZalmeZa.FileFormats.TraceFiles;

public class TraceNavigationTests
{
    /// <summary>
    /// A trace of six events: tracepoint 1 hit at 0, 2 and 5, tracepoint 2 at 1, 3 and 4; each
    /// index entry links the previous and the next event of its own tracepoint.
    /// </summary>
    class Trace : TraceNavigation.ITraceSource
    {
        /// <summary>
        /// The tracepoint of each event, by index. ReadEvent and Span both derive their links and
        /// indices from this array, so changing it changes every expected walk.
        /// </summary>
        public static readonly int[] Tracepoints = { 1, 2, 1, 2, 2, 1 };

        public int Count => Tracepoints.Length;
        public int Generation => 0;
        public int IndexInterval => 0;
        public object SyncRoot { get; } = new object();
        public ITracepointRenamer TracepointRenamer => null;
        public bool IsLoaded => true;

        /// <summary>
        /// An index outside the trace returns the default event, but dataOffset is set to 4 before
        /// that check, so it is assigned either way.
        /// </summary>
        public RawTraceEvent ReadEvent(int index, out long dataOffset)
        {
            dataOffset = 4;
            if (index < 0 || index >= Count)
                return default(RawTraceEvent);
            int tp = Tracepoints[index];
            // The earlier event of the same tracepoint goes in OwnIndex. For index 2 (tracepoint
            // 1), FindLastIndex searches back from index 1 and finds 0; for index 3 (tracepoint 2)
            // it finds 1; index 0 gets -1.
            int prev = index == 0 ? -1 : Array.FindLastIndex(Tracepoints, index - 1, t => t == tp);
            // The later event of the same tracepoint goes in NextAbsoluteIndex. For index 2, the
            // search from index 3 finds 5; index 5 has no later event and gets -1.
            int next = index + 1 < Count ? Array.FindIndex(Tracepoints, index + 1, t => t == tp) : -1;
            // FileOffset advances by 4 per event, so index 3 sits at 20.
            return new RawTraceEvent { IsValid = true, TracepointID = tp, FileOffset = 8 + 4 * index, OwnIndex = prev, NextAbsoluteIndex = next };
        }

        /// <summary>
        /// Event data is all zero bytes of the requested size.
        /// </summary>
        public byte[] ReadData(long position, int dataSize) => new byte[dataSize];
        public IEventTimestampCalculator ReadTimestamp(int index) => null;
        public IStoredPhysicalTracepoint GetTracepoint(int id) => null;
        public TraceEventDescription GetEventDescription(int index, bool addIfMissing) => null;
        public TraceWriteOptions GetEventInfo(int index) => default(TraceWriteOptions);
    }

    /// <summary>
    /// The events of one tracepoint, as the event list's tracepoint filter hands them in.
    /// </summary>
    class Span : TracepointGroup, TraceNavigation.ITracepointSpan
    {
        readonly int[] _Indices;
        /// <summary>
        /// Span(1) holds indices {0, 2, 5} and Span(2) holds {1, 3, 4}.
        /// </summary>
        public Span(int tracepoint) => _Indices = Enumerable.Range(0, Trace.Tracepoints.Length).Where(i => Trace.Tracepoints[i] == tracepoint).ToArray();

        /// <summary>
        /// StartIndex and EndIndex come from First() and Last(), which throw on a span with no
        /// events.
        /// </summary>
        public int StartIndex => _Indices.First();
        public int EndIndex => _Indices.Last();
        public int EventCount => _Indices.Length;
        /// <summary>
        /// Maps a position inside the span to a trace index: for Span(1), MapToIndex(1) is 2.
        /// </summary>
        public int MapToIndex(int index) => _Indices[index];

        public ILiveTracepoint i_2 => null;
        public string u => null;
        public bool ShouldHideEvents { get; set; }
        public TracepointLevelName LevelString => null;
        public PersistentTracepointLocation TracepointID => default(PersistentTracepointLocation);
        public string Description => null;
        public LinkedExpressionInfo LinkedExpressionInfo => null;
    }

    /// <summary>
    /// Steps until Step returns null, collecting serial numbers in the order they come. The
    /// iterator is used up afterwards, so each walk in the test builds a fresh navigator.
    /// </summary>
    static List<int> Walk(TraceEventIterator iterator, NavigationDirection direction)
    {
        var result = new List<int>();
        for (var e = iterator.Step(direction); e != null; e = iterator.Step(direction))
            result.Add(e.SerialNumber);
        return result;
    }

    [Fact]
    public void StepsThroughAllEventsOrTheEventsOfTheChosenTracepoints()
    {
        var trace = new Trace();
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, Walk(TraceNavigation.CreateStepNavigator(trace, new FrameFilter.AllFrameFilter(), null, null), NavigationDirection.Forward));
        Assert.Equal(new[] { 5, 4, 3, 2, 1, 0 }, Walk(TraceNavigation.CreateStepNavigator(trace, new FrameFilter.AllFrameFilter(), null, null), NavigationDirection.Backward));

        var first = new FrameFilter.ListFrameFilter(new TracepointGroup[] { new Span(1) });
        Assert.Equal(new[] { 0, 2, 5 }, Walk(TraceNavigation.CreateStepNavigator(trace, first, null, null), NavigationDirection.Forward));
        Assert.Equal(new[] { 5, 2, 0 }, Walk(TraceNavigation.CreateStepNavigator(trace, first, null, null), NavigationDirection.Backward));

        var both = new FrameFilter.ListFrameFilter(new TracepointGroup[] { new Span(1), new Span(2) });
        var navigator = TraceNavigation.CreateStepNavigator(trace, both, null, null);
        // TotalCount adds the events of both spans: 3 + 3.
        Assert.Equal(6, navigator.TotalCount);
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, Walk(navigator, NavigationDirection.Forward));

        // From event 2 on, only the later events of the chosen tracepoint follow.
        var from = TraceNavigation.FindEvent(trace, 2);
        // The start event itself is not yielded again; only event 5 of tracepoint 1 lies beyond
        // it.
        Assert.Equal(new[] { 5 }, Walk(TraceNavigation.CreateStepNavigator(trace, first, from, null), NavigationDirection.Forward));

        // A list filter with no tracepoint groups is refused when the navigator is built, not when
        // it is stepped.
        Assert.Throws<Exception>(() => TraceNavigation.CreateStepNavigator(trace, new FrameFilter.ListFrameFilter(new TracepointGroup[0]), null, null));
    }
}
