using System.Collections.Generic;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The pending change to a Linux project's synchronized directories (WindowsProjectSubsystem.CreateState):
/// the page that edits them sets the project and the new list; ApplyState merges the list into the
/// project's XML settings. Without a list nothing changes.
/// </summary>
internal class SyncState
{
	public PathSegments Project;
	public List<SynchronizedDirectory> Directories;
}
