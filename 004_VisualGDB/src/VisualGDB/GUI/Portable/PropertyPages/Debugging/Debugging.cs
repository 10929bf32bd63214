/*
 * Enumerates debugger-binary and session-launch choices, each value labelled through its
 * DisplayText attribute, and declares a read-only view of a computer by title, role and operating
 * system.
 */
using System.Linq;

namespace VisualGDB.GUI.Portable.PropertyPages.Debugging
{
    public enum GDBBinaryType
    {
        [DisplayText("GDB from the toolchain")]
        DefaultGDB,

        [DisplayText("LLDB shipped with VisualGDB")]
        DefaultLLDB,

        [DisplayText("Custom")]
        Custom,
    }

    public enum GDBLaunchMode
    {
        [DisplayText("New Instance")]
        NewInstance,

        [DisplayText("Attach")]
        Attach,

        [DisplayText("Python script")]
        Python,

        [DisplayText("Custom GDB Stub")]
        GDBStub,

        [DisplayText("Fully Custom")]
        Custom,
    }
    

    /// <summary>
    /// Has only getters, so code holding this interface can read a computer's title, role and OS
    /// but cannot change them through it.
    /// </summary>
    public interface IComputerContext
    {
        string Title { get; }
        ComputerInfo.ComputerRole Role { get; }
        ComputerInfo.ComputerOS OS { get; }
    }
}
