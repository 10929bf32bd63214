using System;

/// <summary>
/// What the project did when a file of its tree was renamed or removed: the file's path before
/// and after (unset after a removal), and the operation that the tree node ends once it has moved
/// or deleted the file itself (for one, the pause of the project's file watching).
/// </summary>
public struct NodeResult
{
    public BrowseSettings OldPath;
    public BrowseSettings NewPath;
    public IDisposable Handle;
}
