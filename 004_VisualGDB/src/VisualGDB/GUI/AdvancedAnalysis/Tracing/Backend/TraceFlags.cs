using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// What a traceable data item is (a globals list, a user list, a global variable) and what the
    /// data selection may do with it.
    /// </summary>
    [Flags]
    public enum TraceFlags
    {
        None = 0,
        Traceable = 0x01,
        Expandable = 0x02,
        ExpandedByDefault = 0x04,
        Refreshable = 0x08,
        Removable = 0x10,
        HasSourceInfo = 0x20,
        Globals = 0x40,
        GlobalVariable = 0x80,
        UserList = 0x100,
    }
}
