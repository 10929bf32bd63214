/*
 * Starts adding a tracepoint at a one-based line, with a callback for cancelling.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITracepointsSideBar
    {
        bool BeginAddingTracepointAtLine(int oneBasedLine, Action cancelCallback);
    }
}
