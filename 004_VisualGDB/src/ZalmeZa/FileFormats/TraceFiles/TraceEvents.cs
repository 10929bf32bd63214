/*
 * Names the icons for trace events such as steps, breakpoints, tracepoints and signals, the
 * enabled, disabled or suspended state of a tracepoint, and the icons for tracepoint types.
 */
using ZalmeZa.GUI;
using System.Xml.Serialization;

namespace ZalmeZa.FileFormats.TraceFiles
{
    [MeldeTia.Settings.IconEnum("Debugger/Tracing/Events", 0)]
    public enum TraceEventIcon
    {
        None,
        StepIn,
        StepOver,
        StepOut,
        Breakpoint,
        Pause,
        Tracepoint,
        TracepointAfterBreak,
        Signal,
        Peekpoint
    }

    public enum TracepointState
    {
        Disabled,
        Enabled,
        Suspended,
    }

    public enum TracepointTypeIcon
    {
        None,
        KernelTracepoint,
        Function,
        InlineFunction,
        Module,
        SourceLine,
        Unknown,
        Folder,
    }

}
