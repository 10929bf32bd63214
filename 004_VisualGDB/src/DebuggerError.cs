/*
 * A debugger exception that also serves as a data node, answering every node query with a fixed
 * value: always visible, expandable and writable, never synthetic or frozen, and always in the
 * Error category.
 */
using System;

public class DebuggerError : DebuggerExceptionBase, FlaggedNode, DataNode
{
    public DebuggerError(string message, Exception innerException)
        : base(message, innerException)
    { }

    /// <summary>
    /// When no code is given it is null, and DebugOptions.Default is always passed to the base.
    /// </summary>
    public DebuggerError(string title, string details, Enum code = null)
        : base(title, details, code, DebugOptions.Default)
    { }

    public bool IsVisible => true;

    public bool CanExpand => true;

    public bool CanWrite => true;

    public bool IsSynthetic => false;

    public ErrorKind Category => ErrorKind.Error;

    /// <summary>
    /// Empty body, so the flag is not stored and IsFrozen stays false.
    /// </summary>
    public void SetFlag(bool value) { }

    public bool IsFrozen() => false;
}
