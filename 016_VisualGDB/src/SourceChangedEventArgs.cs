using System;

/// <summary>
/// Carries the source file and document snapshot for a change notification.
/// </summary>
public class SourceChangedEventArgs : EventArgs
{
    public readonly ISourceFile SourceFile;
    public readonly DocumentSnapshot Snapshot;

    public SourceChangedEventArgs(ISourceFile sourceFile, DocumentSnapshot snapshot)
    {
        SourceFile = sourceFile;
        Snapshot = snapshot;
    }
}
