using System;

/// <summary>
/// What a reference search of the code map looks for from an entity. The values are the
/// CursorCategory that the search's ReferenceSearch.Query carries: the definition, the relations
/// among the given nodes (Unknown: the query's Relations say what to find), or the entities related
/// by one kind of edge. Reverse searches the edge from the other end (callers instead of callees,
/// derived instead of base types); it is a bit above the categories and their flags.
/// </summary>
[Flags]
public enum SearchKind
{
    Relations = CursorCategory.Unknown,
    BaseTypes = CursorCategory.Inheritance,
    Overrides = CursorCategory.Overrides,
    Calls = CursorCategory.Calls,
    DataUses = CursorCategory.CodeData,
    Definition = CursorCategory.Definition,
    Reverse = 0x100000,
}
