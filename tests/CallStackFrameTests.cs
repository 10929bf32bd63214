using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDBExtensibility;
using Xunit;

public class CallStackFrameTests
{
    static string FunctionName(string function, string module, ulong address, IDebugModule loaded, enum_FRAMEINFO_FLAGS extra = 0)
    {
        var frame = MemoryExplorerTests.Answering<IStackFrame>.Make((name, args) =>
        {
            switch (name)
            {
                case "get_FunctionName": return function;
                case "get_ModuleName": return module;
                case "get_Address": return address;
                case "get_OptionalModule": return loaded;
                case "BuildArgumentsHint": return (bool)args[0] && (bool)args[1] ? "argc=1, argv=0x7ffe" : "";
                default: return null;
            }
        });
        var info = new FRAMEINFO[1];
        Assert.Equal(0, new StackFrameProperties(null, new DebugContext(null, 1, null), frame, 0).GetInfo(enum_FRAMEINFO_FLAGS.FIF_FUNCNAME | extra, 10, info));
        Assert.Equal(enum_FRAMEINFO_FLAGS.FIF_FUNCNAME, info[0].m_dwValidFields);
        return info[0].m_bstrFuncName;
    }

    /// <summary>
    /// A frame in the debugger's call stack window (016's StackFrameProperties, the engine's
    /// IDebugStackFrame2): the function with its module and arguments as the window asks, a name that
    /// already names its module kept as it is, and a frame without a function shown as its module
    /// plus the offset into it.
    /// </summary>
    [Fact]
    public void FramesAreNamedByFunctionModuleAndArgumentsOrByTheirOffsetInTheModule()
    {
        var withModule = enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_MODULE | enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_NAMES | enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_VALUES;
        Assert.Equal("app!main(argc=1, argv=0x7ffe)", FunctionName("main", "/home/user/app", 0x401a30, null, withModule));
        Assert.Equal("main", FunctionName("main", "/home/user/app", 0x401a30, null));
        Assert.Equal("libc.so.6!abort(argc=1, argv=0x7ffe)", FunctionName("libc.so.6!abort", "/lib/libc.so.6", 0x7f00, null, withModule));

        var module = MemoryExplorerTests.Answering<IDebugModule>.Make((name, args) => name == "get_ShortName" ? "app" : name == "get_StartAddress" ? (object)0x400000ul : null);
        Assert.Equal("app + 0x1a30", FunctionName(null, "/home/user/app", 0x401a30, module));
    }
}
