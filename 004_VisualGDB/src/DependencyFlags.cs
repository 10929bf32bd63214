using System;

/// <summary>
/// Which parts of a translation unit's parsed data the engine exports (entities, references,
/// details), and how the include graph is opened for them.
/// </summary>
[Flags]
public enum DependencyFlags
{
	None = 0,
	/// <summary>
	/// The entity index (names and ranges of the declared entities).
	/// </summary>
	h = 0x1,
	/// <summary>
	/// The include list of the unit.
	/// </summary>
	i = 0x2,
	/// <summary>
	/// Symbol locations (definitions and declarations of one cursor).
	/// </summary>
	m = 0x4,
	/// <summary>
	/// The graph is opened without appending to the data it already holds.
	/// </summary>
	n = 0x8,
	/// <summary>
	/// Entity declarations (return types, arguments, scopes).
	/// </summary>
	o = 0x10,
	/// <summary>
	/// Entity details (members and relations).
	/// </summary>
	q = 0x20,
	Full = h | i | m | o | q,
}
