using System;

/// <summary>
/// Carries the source file and the code window view for a change notification.
/// </summary>
public class SourceChangedEventArgs : EventArgs
{
    public readonly ISourceFile SourceFile;
    public readonly ICodeWindowView Snapshot;

    public SourceChangedEventArgs(ISourceFile sourceFile, ICodeWindowView snapshot)
    {
        SourceFile = sourceFile;
        Snapshot = snapshot;
    }
}
