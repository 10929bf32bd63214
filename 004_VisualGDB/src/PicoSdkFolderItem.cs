/// <summary>
/// Folder node that first applies the base appearance update and then relabels itself. When its
/// path matches the host's g folder plus "\src", it shows "Pico SDK" with Pico icons; otherwise it
/// shows the item's own name with normal folder icons.
/// </summary>
internal class PicoSdkFolderItem : CMakeFolderNode
{
    public PicoSdkFolderItem(ProjectHost tree, HierarchyBase<ProjectHost, VisualGDB.CMakeClient.CMakeImageIndex, wt.BuildTarget>.arl another, ServiceProvider parent)
        : base(tree, another, parent)
    {
    }

    public override bool UpdateFolderAppearance(object source)
    {
        if (!base.UpdateFolderAppearance(source))
            return false;

        HierarchyBase<ProjectHost, VisualGDB.CMakeClient.CMakeImageIndex, wt.BuildTarget>.arl item = source as HierarchyBase<ProjectHost, VisualGDB.CMakeClient.CMakeImageIndex, wt.BuildTarget>.arl;
        // A source that is not an arl keeps the appearance the base set, but the method still
        // reports success.
        if (item != null)
        {
            cr tree = this.p1 as cr;
            // For example, a g of "C:\sdk" is compared through ux1.i as "C:\sdk\src" against
            // item.c; a host that is not a cr, or a null g, takes the else branch.
            if (tree != null && tree.g != null && ux1.i(tree.g + "\\src", item.c))
            {
                this.u = "Pico SDK";
                this.k2 = VisualGDB.CMakeClient.CMakeImageIndex.RaspberryPiPico;
                this.m1 = VisualGDB.CMakeClient.CMakeImageIndex.RaspberryPiPico;
            }
            else
            {
                this.u = item.j;
                this.k2 = VisualGDB.CMakeClient.CMakeImageIndex.Folder_Normal_Closed;
                this.m1 = VisualGDB.CMakeClient.CMakeImageIndex.Folder_Normal_Open;
            }
        }

        return true;
    }
}
