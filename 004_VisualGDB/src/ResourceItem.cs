/*
 * Tree node for one resource entry g51. Its text, icon and category depend on whether the entry's
 * target c has a bi3.m extension with a parent target. The constructor stores the entry and runs
 * ConfigureDisplay, then sets the icon to File_Generic, which replaces the File_Application chosen
 * for owned resources until ConfigureDisplay runs again. Removal, renaming and building go through
 * p1 with the entry's target c, and the browse object exposes the entry's path, name, header and
 * section.
 */
using System.IO;
using VisualGDB;
using VisualGDB.CMakeClient;

partial class ResourceItem : ItemNodeBase, ITypedItem<wt.BuildTarget>, ta3
{
    public g51 ResourceEntry { get; private set; }
    public ResourceItem(n01 host, g51 entry) : base(host, false)
    {
        this.ResourceEntry = entry;
        ConfigureDisplay(entry);
        k2 = CMakeImageIndex.File_Generic;
        n = new ResourceCommandHandler(this);
    }

    public wt.BuildTarget ResourceTarget => ResourceEntry.c;
    /// <summary>
    /// Non-null only when the entry's target extension is a bi3.m. It drives the text, icon,
    /// Category and IsUnowned.
    /// </summary>
    public wt.BuildTarget ParentTarget => (ResourceEntry?.c?.u as bi3.m)?.a;

    public override bool ConfigureDisplay(object source)
    {
        if (source is g51 entry)
        {
            this.ResourceEntry = entry;
            // Settings are built from the file path d.m and the value ux1.a derives from it.
            this.p = new NullSettings(entry.d.m, ux1.a(entry.d.m), false);

            // Owned resources show the parent target's name. Unowned ones follow the CMake
            // ResourceDisplayMode setting: FileName shows e, and any other mode shows d.c.
            if (ParentTarget != null)
            {
                u = ParentTarget.a1.name;
                k2 = CMakeImageIndex.File_Application;
            }
            else
            {
                k2 = CMakeImageIndex.File_Generic;
                u = ShellHost.b1.n1.CMake.ResourceDisplayMode switch
                {
                    ResourceDisplayModeType.FileName => entry.e,
                    _ => entry.d.c
                };
            }

            return true;
        }

        return false;
    }

    public g06 Category => ParentTarget == null ? g06.a : g06.d;

    public string DisplayName => ResourceEntry.e;
    public bool IsUnowned => ParentTarget == null;
    /// <summary>
    /// Calls p1.v5.o2 on the entry's target with false, then deletes the file at d.m only when
    /// asked. File.Delete does not throw when the file is already absent.
    /// </summary>
    public void RemoveReference(bool deleteFile)
    {
        p1.v5.o2(this.ResourceEntry?.c, false);

        if (deleteFile)
            File.Delete(this.ResourceEntry.d.m);
    }

    public override bool SupportsChildren() => false;
    public void SetName(string name) => p1.v5.v2(this.ResourceEntry?.c, name);
    public void OnSectionChanged(string value) { }

    /// <summary>
    /// The property bag's d is filled from p1.v5.f for this item; the query out value is discarded.
    /// </summary>
    public override PropertyBag CreateProperties() => new CustomBrowseObject(new BrowseObject(this), m2, "Resource Properties"){d = p1.v5.f(this, null, out FileServices.ProjectFileQuery _)};

    public partial class BrowseObject
    {
        public BrowseObject(ResourceItem embeddedResourceItem)
        {
            _Item = embeddedResourceItem;
        }

        public string Path => _Item.ResourceEntry?.d?.m;
        public string Name => _Item.ResourceEntry?.e;
        public string ResourceHeader => _Item.ResourceEntry?.a;
        public string Section => _Item.ResourceEntry?.b;
    }

    partial class ResourceCommandHandler : CommandBase
    {
        public ResourceCommandHandler(ResourceItem item)
        {
            this.a = item;
        }

        public object DefaultCommand => BuildAction.g2;

        public void ExecuteCommand(ICommandSource context, object command)
        {
            switch (command)
            {
                case BuildAction action:
                    switch (action)
                    {
                        case BuildAction.s:
                            // s opens the file that ux1.a derives from the entry's header a,
                            // passing -1, -1 and ea5.d to l1.
                            ShellHost.b1.j_2.l1(ux1.a(this.a.ResourceEntry.a), -1, -1, ea5.d);
                            break;
                        case BuildAction.y1:
                            // y1 asks the hw5 navigator to find the symbol named e. If no
                            // navigator is available nothing happens; if the lookup fails, a
                            // message tells the user the resource must be used or linked.
                            if (ShellHost.b1.j_2.u2(mg2.e) is hw5 navigator && !navigator.NavigateToSymbol(this.a.ResourceEntry.e, 0))
                                Dialogs2.m1($"Could not find the '{this.a.ResourceEntry.e}' symbol in the project output. Make sure the code explicitly uses the resource, or enable the 'Link When not Used' option.");
                            break;
                    }
                    break;
                case CompileUnitKind kind:
                    // CompileUnitKind.l hands the entry's target to p1.s6.
                    if (kind == CompileUnitKind.l)
                        this.a.p1.s6(this.a.ResourceEntry?.c);
                    break;
            }
        }

        /// <summary>
        /// Enables s, y1 and CompileUnitKind.l; every other command gets null.
        /// </summary>
        public bool? QueryCommandState(object command)
        {
            switch (command)
            {
                case BuildAction action:
                    switch (action)
                    {
                        case BuildAction.s:
                        case BuildAction.y1:
                            return true;
                    }
                    break;
                case CompileUnitKind kind:
                    if (kind == CompileUnitKind.l)
                        return true;
                    break;
            }

            return null;
        }
    }
}
