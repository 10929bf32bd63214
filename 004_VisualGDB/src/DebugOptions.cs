using System;

/// <summary>
/// The state of a <see cref="DataValue"/>: an array, a value that could not be read or is not
/// loaded yet, or an error in place of the value.
/// </summary>
[Flags]
public enum DebugOptions
{
	None = 0,
	IsArray = 1,
	Unreadable = 2,
	NotLoaded = 4,
	HasError = 8,
}
