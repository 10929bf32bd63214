using System;

/// <summary>
/// What a reference search of the code map looks for from an entity: its definition, the
/// relations among given nodes, or the entities related by one kind of edge (the edge bits are
/// EdgeKind's). Reverse searches the edge from the other end (callers instead of callees, derived
/// instead of base types).
/// </summary>
[Flags]
public enum SearchKind
{
    Definition = 0,
    Calls = 1,
    Overrides = 2,
    BaseTypes = 4,
    DataUses = 8,
    Relations = 16,
    Reverse = 0x100,
}
