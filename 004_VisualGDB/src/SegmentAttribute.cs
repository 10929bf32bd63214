/*
 * Attribute holding a name, an optional label, a priority defaulting to 0, a required flag and a
 * backslash separator constant.
 */
using System;

[ChunkMarker]
public class SegmentAttribute : Attribute
{
    public readonly string Name;
    public string Label;
    public int Priority;
    public bool IsRequired;
    public const string Separator = @"\";

    public SegmentAttribute(string name, int priority = 0)
    {
        Name = name;
        Priority = priority;
    }
}
