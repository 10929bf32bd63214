using System;

/// <summary>
/// An edit of an editor document.
/// </summary>
public class EditorEventArgs : EventArgs
{
}
