/*
 * Categories of GDB command used for timeouts: normal, disassembly, break-in and source-file
 * commands.
 */
namespace VisualGDB.Common_GUI.WPF
{
    public enum GDBTimeoutType
    {
        NormalCommand,
        DisassemblyCommand,
        BreakIn,
        SourceFilesCommand
    }
}
