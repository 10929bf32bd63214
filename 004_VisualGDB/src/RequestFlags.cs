using System;

/// <summary>
/// What a viewer of a <see cref="DataNode"/> needs fetched: its data (the value) and its
/// attributes.
/// </summary>
[Flags]
public enum RequestFlags
{
	None = 0,
	Data = 1,
	Attributes = 2,
}
