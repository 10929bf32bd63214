using System;

/// <summary>
/// The caret or the selection of an editor document moved; handlers read the new place from the
/// document.
/// </summary>
public class SelectionEventArgs : EventArgs
{
}
