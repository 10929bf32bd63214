using System;

/// <summary>
/// What deleting a project-tree node may do: take it out of the project, delete it from the
/// disk, or both. A node reports the operations it supports as a mask of these flags.
/// </summary>
[Flags]
public enum DeleteFlags
{
	None = 0,
	RemoveFromProject = 1,
	DeleteFromStorage = 2,
}
