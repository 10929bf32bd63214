using System;

namespace VisualGDB
{
    /// <summary>
    /// A bound breakpoint's location can no longer be changed because GDB's breakpoint is gone;
    /// BoundBreakpoint.Enable reports it to the IDE as a deleted breakpoint.
    /// </summary>
    class BreakpointBindException : Exception
    {
        public BreakpointBindException(string message) : base(message)
        {
        }
    }
}
