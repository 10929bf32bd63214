/*
 * Declares the VisualTTY settings types: a connection sort order, flags for which connection types
 * are shown, and icon enums for terminal popups and their items. The two icon enums are marked
 * ComVisible, and their explicit values fix the numbers that COM clients see.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace VisualTTY
{
    public enum ConnectionSortMode
    {
        Name = 0,
        LastUse = 1
    }

    public struct ShownConnectionTypes
    {
        public bool SSH;
        public bool Telnet;
        public bool Serial;
    }

    [ComVisible(true)]
    public enum VirtualTerminalPopupIcon
    {
        None = 0,
        History = 1
    }

    [ComVisible(true)]
    public enum VirtualTerminalPopupItemIcon
    {
        None = 0,
        Command = 1,
        Directory = 2,
        File = 3,
        Flag = 4
    }
}
