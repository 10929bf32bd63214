using System;

/// <summary>
/// IReviewableEdit.Changed: the edit's state changed (read IsDisposed).
/// </summary>
public class EditStateEventArgs : EventArgs
{
}
