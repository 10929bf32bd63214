using System;

/// <summary>
/// The kind of a relation that a relation search reports between two symbols (the first word of
/// each 12-byte record of the search's raw data): a call, an override, a base class, or a use of
/// data through a pointer. A query for a method asks for calls, overrides and data uses at once.
/// </summary>
[Flags]
public enum EdgeKind
{
	Call = 1,
	Override = 2,
	Inheritance = 4,
	DataUse = 8,
}
