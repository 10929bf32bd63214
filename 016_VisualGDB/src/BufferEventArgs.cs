using System;

/// <summary>
/// Raised when the user asks for a snippet expansion in a text view; a handler that performs the
/// expansion sets Handled, and the view then does not pass the command on.
/// </summary>
public class BufferEventArgs : EventArgs
{
    public bool Handled { get; set; }
}
