/*
 * Checks DebugRequest.Parse on a wrapped request with comments inside it. It keeps one breakpoint
 * and one address-range trigger from the two entries of each list. It returns null for a top-level
 * array and throws for an extra key beside an empty breakpoint list, or for a breakpoint whose
 * mode is x.
 */
using System;
using Xunit;

public class DebugRequestTests
{
    [Fact]
    public void ParsesWrappedRequestWithBreakpointsAndTriggers()
    {
        var request = DebugRequest.Parse(@"{ ""request"": {
            // comments are allowed
            ""mode"": ""step"",
            ""breakpoints"": [ { ""id"": ""b1"", ""mode"": ""once"", ""file"": ""main.c"", ""line"": 12 }, 5 ],
            ""subroutineTriggers"": [ { ""id"": ""t1"", ""mode"": ""AddressRange"", ""addressRange"": ""0x100..0x180"" },
                                      { ""mode"": ""FunctionName"", ""functionName"": ""skipped"" } ]
        } }");

        Assert.Equal(DebugRequest.RequestMode.Step, request.Mode);
        // Breakpoints holds wrappers whose Value is the parsed breakpoint, and of the object and
        // the bare 5 only one entry remains.
        var breakpoint = Assert.Single(request.Breakpoints).Value;
        Assert.Equal("main.c", breakpoint.File);
        Assert.Equal(12, breakpoint.Line);
        Assert.Equal(DebugRequest.Breakpoint2.BreakpointMode.Once, breakpoint.Mode);
        Assert.True(breakpoint.IsEnabled);
        // The range text 0x100..0x180 becomes the bounds 256 and 384, and the id-less FunctionName
        // trigger is not kept.
        var trigger = Assert.IsType<DebugRequest.SubroutineTrigger.AddressRangeTrigger>(Assert.Single(request.SubroutineTriggers).Value);
        Assert.Equal(0x100ul, trigger.Start);
        Assert.Equal(0x180ul, trigger.End);

        Assert.Null(DebugRequest.Parse("[1, 2]"));
        Assert.Throws<Exception>(() => DebugRequest.Parse(@"{ ""breakpoints"": [] , ""other"": 1 }"));
        Assert.Throws<Exception>(() => DebugRequest.Parse(@"{ ""mode"": ""continue"", ""breakpoints"": [ { ""mode"": ""x"" } ] }"));
    }
}
