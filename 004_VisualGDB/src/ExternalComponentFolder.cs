/// <summary>
/// Presents a build target as a source item, passing false to the base, and leaves child processing
/// entirely to the base behaviour.
/// </summary>
internal class ExternalComponentFolder : SourceItemBase
{
    public ExternalComponentFolder(cr host, wt.BuildTarget target)
        : base(host, target, false)
    {
    }

    protected override void ProcessChildren(ref HierarchyBase<ProjectHost, VisualGDB.CMakeClient.CMakeImageIndex, wt.BuildTarget>.HierarchyItem[] items)
    {
        base.ProcessChildren(ref items);
    }
}
