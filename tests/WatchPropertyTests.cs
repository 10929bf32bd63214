using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;
using VisualGDBExpressions;
using Xunit;

[Collection("AppHost")]
public class WatchPropertyTests
{
    static IExpression Structure(string name, params (string Name, string Value)[] fields)
    {
        var children = fields.Select(f => (IExpression)new VirtualExpressionNode(f.Name, f.Value, null)).ToList();
        return new VirtualExpressionNode(name, "{...}", new StaticChildProvider(children)) { FixedValue = new ExpressionValue.Composite("{...}") };
    }

    static DEBUG_PROPERTY_INFO Info(IExpression expression)
    {
        var info = new DEBUG_PROPERTY_INFO[1];
        Assert.Equal(0, new ExpressionProperty(null, null, expression, null, null).GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, 10, 0, null, 0, info));
        return info[0];
    }

    /// <summary>
    /// A structure in the debugger's watch and locals windows (016's ExpressionProperty, the
    /// engine's IDebugProperty2): its value is a summary of its fields, cut with "..." at the first
    /// field that would take it past 50 characters; only the fields asked for are reported.
    /// </summary>
    [Fact]
    public void AStructureIsSummarisedByItsFieldsUpToFiftyCharacters()
    {
        var previousRunner = AppHost.ActionRunner;
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
        try
        {
            var point = Info(Structure("point", ("x", "1"), ("y", "2")));
            Assert.Equal("point", point.bstrName);
            Assert.Equal("{x = 1, y = 2}", point.bstrValue);
            Assert.Equal(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, point.dwFields);

            var wide = Info(Structure("regs", Enumerable.Range(0, 8).Select(i => ("r" + i, "0x1234")).ToArray()));
            Assert.Equal("{r0 = 0x1234, r1 = 0x1234, r2 = 0x1234, ...}", wide.bstrValue);
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
        }
    }
}
