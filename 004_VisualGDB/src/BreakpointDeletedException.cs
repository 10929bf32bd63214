/*
 * Exception with a fixed message, thrown when a breakpoint has been deleted.
 */
using System;

internal class BreakpointDeletedException : Exception
{
    public BreakpointDeletedException()
        : base("The breakpoint has been deleted")
    {
    }
}
