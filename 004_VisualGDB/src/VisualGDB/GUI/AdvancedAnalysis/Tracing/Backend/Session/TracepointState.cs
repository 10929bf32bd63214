/*
 * The three states a tracepoint can take; TraceViewingSession sets only the Enabled tracepoints of
 * an exported set in GDB.
 */
using System;
using System.ComponentModel;
using VisualGDB.Configuration.ProjectManagement;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public enum TracepointState
    {
        Disabled,
        Enabled,
        Suspended,
    }
}
