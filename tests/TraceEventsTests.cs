using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GardaTec.Debugging.Tracing;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using Xunit;
using ZalmeZa.FileFormats.TraceFiles;

/// <summary>
/// The event list of the tracing views: the events of a traced run read through the events
/// controller, filtered by text and scope, with the selection kept when the list is refiltered.
/// </summary>
public class TraceEventsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "trace-events-" + Path.GetRandomFileName());

    public TraceEventsTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ListsAndFiltersTheEventsOfATracedRun()
    {
        TraceSessionTests.RunTracedProgram(dir, trace =>
        {

            var controller = new SimplifiedTraceEventsController();
            controller.SetSession(trace);
            controller.EnsureEventListIsAvailable();
            var events = controller.EventList.ToArray();
            Assert.Equal(new[] { 0, 1, 2 }, events.Select(e => e.SerialNumber));
            Assert.Equal("n=1\tcounter=0\t*ptr=<Cannot access memory at address 0x0>", System.Text.Encoding.UTF8.GetString(events[1].Data));
            Assert.Equal(Path.Combine(dir, "prog.c"), events[0].Tracepoint.SourceLocation.File);

            // The selection stays on the same event while the text filter changes the list.
            var reasons = new List<EventSelectionReason>();
            controller.SelectedEvent = events[1];
            controller.SelectedEventChanged += (s, e) => reasons.Add(e.Reason);
            events[1].UserFriendlyName = "second hit";
            controller.Filter.TextFilter = "second";
            Assert.Equal(new[] { events[1] }, controller.EventList);
            Assert.Same(events[1], controller.SelectedEvent);
            Assert.Contains(EventSelectionReason.OtherSelectedParametersChanged, reasons);
            Assert.Equal("1/3 events", controller.ScopeController.FilterSummary);

            // A new scope shows only the events recorded after it was made.
            controller.Filter.TextFilter = "";
            controller.ScopeController.CreateScopeItem();
            Assert.Empty(controller.EventList);
            controller.ScopeController.SelectedScope = controller.ScopeController.Scopes[0];
            Assert.Equal(3, controller.EventList.Count());
        });
    }
}
