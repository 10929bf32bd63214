using System;

/// <summary>
/// Raised by an ItemFolder after its list of items changed.
/// </summary>
class FolderChangedEventArgs : EventArgs
{
}
