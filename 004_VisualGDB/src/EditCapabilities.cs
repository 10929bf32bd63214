using System;

/// <summary>
/// What the user may do with an editable tree node: rename it, delete it (detach it from its
/// parent) or move it (drop it into another node).
/// </summary>
[Flags]
public enum EditCapabilities
{
	None = 0,
	Rename = 1,
	Delete = 2,
	Move = 4,
}
