using System;

/// <summary>
/// What ProjectCodeSense.BuildCallGraph puts into the CallGraph besides the calls: the entity
/// table and the scopes with their members.
/// </summary>
[Flags]
public enum CallGraphOptions
{
    None = 0,
    IncludeEntities = 1,
    IncludeNesting = 2,
}
