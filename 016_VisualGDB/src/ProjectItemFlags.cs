/// <summary>
/// All is -1, every bit set in an int, so All &amp; x equals x for any member, e.g. All &amp;
/// Header is 16; without [Flags] combinations print as numbers.
/// </summary>
public enum ProjectItemFlags
{
    All = -1,
    Visible = 1,
    Hidden = 2,
    ExcludedFromBuild = 4,
    Generated = 8,
    Header = 16,
    Source = 32,
    Linked = 64,
    ReadOnly = 128,
    Modified = 256,
    Expanded = 512,
    Selected = 1024,
}
