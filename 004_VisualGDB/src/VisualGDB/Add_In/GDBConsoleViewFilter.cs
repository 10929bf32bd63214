/*
 * Levels of GDB console output to show, from user commands only to raw output.
 */
using Dravidor;
using System.Windows.Controls;

namespace VisualGDB.Add_In
{
    public enum GDBConsoleViewFilter
    {
        UserCommandsOnly,
        UserCommandsAndErrors,
        AllCommands,
        RawGDBOutput
    }
}
