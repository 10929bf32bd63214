/*
 * Shows a Vitis system project as a tree node labelled by its name. The node is located by its
 * project file, or by its unique ID when no project file exists. Its browse object exposes a
 * platform file and a BIF file. Both are stored as per-system entries inside the project's Xilinx
 * Vitis build subsystem settings, matched by system name, and each setter calls h() on the project
 * context after writing. Children come directly from the group's own collection. Three view item
 * kinds are enabled by the negation of one global flag, and three others send build requests
 * naming this system with different options.
 */
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;

internal class SystemProjectNode : BackendItemBase<AppGroup>
{
    public class BrowseObjectImpl : BrowseObjectProvider<BackendContext, ImageCatalog.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget, BackendItemFactory, AppGroup>.BrowseObjectBase<SystemProjectNode>
    {
        public string Name => base.Object?.c;

        public string FullPath => base.Object?.b?.ProjectFile;

        /// <summary>
        /// Finds the SystemProjectSettings entry whose SystemName equals this system's name. With
        /// create set and no match, it appends a new entry and stores the enlarged array back. When
        /// the system has no name or the build settings are not Xilinx Vitis settings, the method
        /// returns null without create. With create, it returns a new object that is not added to
        /// any settings array.
        /// </summary>
        private VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings.SystemProjectSettings ProvideSubsystemSettings(bool create = false)
        {
            string systemName = base.Object?.b?.Name;
            if (systemName != null && ((ProjectContext)base._Item.x).l?.Build is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings xilinxVitisBuildSubsystemSettings)
            {
                VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings.SystemProjectSettings[] systemProjects = xilinxVitisBuildSubsystemSettings.SystemProjects;
                // FirstOrDefault takes the first matching entry. A null SystemProjects array also
                // yields null.
                VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings.SystemProjectSettings systemProjectSettings = (systemProjects?.FirstOrDefault((VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings.SystemProjectSettings s) => s.SystemName == systemName));
                if (systemProjectSettings == null && create)
                {
                    XilinxVitisBuildSubsystemSettings obj = xilinxVitisBuildSubsystemSettings;
                    // A new array is built from the existing entries, or none if the array is
                    // null, plus the new entry at the end. For example, two existing entries
                    // become three, with the new one last.
                    VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings.SystemProjectSettings[] obj2 = (from s in xilinxVitisBuildSubsystemSettings.SystemProjects.EnsureNotNull()
                                                                                                                                          select s).AppendSlow(new VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings.SystemProjectSettings
                                                                                                                                          {
                                                                                                                                              SystemName = systemName
                                                                                                                                          })
.ToArray();
                    systemProjectSettings = obj2.Last();
                    // The array is replaced, not resized, so the settings object ends up holding
                    // the new array that contains the entry returned below.
                    obj.SystemProjects = obj2;
                }
                return systemProjectSettings;
            }

            if (!create)
                return null;
            return new VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings.SystemProjectSettings();
        }

        public string PlatformFile
        {
            get
            {
                // A stored override wins. Otherwise the system's own platform file is shown.
                return ProvideSubsystemSettings()?.PlatformFileOverride ?? base.Object?.b?.PlatformFile;
            }
            set
            {
                // Setting the value equal to the system's own platform file clears the override,
                // so the getter keeps falling back to that file.
                if (value == base.Object?.b?.PlatformFile)
                    value = null;
                // Empty input passes through NullIfEmpty before it is stored, and the project
                // context's h() is called after every write.
                ProvideSubsystemSettings(create: true).PlatformFileOverride = value.NullIfEmpty();
                ((ProjectContext)base._Item.x).h();
            }
        }

        [vx("BIF file path", null)]
        public string BIFFile
        {
            get
            {
                return ProvideSubsystemSettings()?.BIFFile;
            }
            set
            {
                // This always creates the per-system entry if needed, even when the value is
                // empty.
                ProvideSubsystemSettings(create: true).BIFFile = value.NullIfEmpty();
                ((ProjectContext)base._Item.x).h();
            }
        }

        public BrowseObjectImpl(SystemProjectNode item)
            : base(item)
        {
        }
    }

    public SystemProjectNode(BackendContext parent, AppGroup system)
        : base(parent, system)
    {
        l_2 = ImageCatalog.ImageIndex.Module;
        b_6 = true;
    }

    protected override void UpdateFromSystemProject(AppGroup s)
    {
        p1 = s.c ?? "???";
        string projFile = s.b?.ProjectFile;
        // With a project file, the location comes from o2. Otherwise it falls back to a location
        // built from the unique ID.
        if (projFile != null)
            d_4 = x.o2(projFile);
        else
           d_4 = new NodeLocation(s.UniqueID);
    }
    protected override BrowseObjectProvider<BackendContext, ImageCatalog.ImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget, BackendItemFactory, AppGroup>.alx CreateBrowseObject()
    {
        return new SystemProjectNode.BrowseObjectImpl(this).Annotate(c_6, "System Project");
    }

    protected override System.Collections.Generic.IEnumerable<ChildNode> GetChildObjects(AppGroup system)
    {
        return system.a;
    }

    public override object NodeKind => ViewItemKind.y1;

    protected override System.Nullable<bool> QueryFlag(object key)
    {
        if (key is ViewItemKind kind)
        {
            switch (kind)
            {
                case ViewItemKind.BifFile:
                case ViewItemKind.AssignDomain:
                case ViewItemKind.Subsystem_Boot:
                    // All three kinds share one condition: enabled unless s1_2 is true, with a
                    // null i_2 counting as not true.
                    return AppServices.x.i_2?.s1_2 != true;
            }
        }
        return base.QueryFlag(key);
    }

    protected override void SetFlag(ChangeContext context, object key)
    {
        if (key is ViewItemKind kind)
        {
            switch (kind)
            {
                // The three build kinds differ only in their arguments. l1 sends (false, false); c
                // sets a to true and sends (false, true); q1 sends (true, true). All three name
                // this system alone.
                case ViewItemKind.l1:
                    x.x(new AppOptions.BuildRequest
                    {
                        b = new[] { clf.c }
                    }, false, false);
                    return;
                case ViewItemKind.c:
                    x.x(new AppOptions.BuildRequest
                    {
                        b = new[] { clf.c },
                        a = true
                    }, false, true);
                    return;
                case ViewItemKind.q1:
                    x.x(new AppOptions.BuildRequest
                    {
                        b = new[] { clf.c }
                    }, true, true);
                    return;
            }
        }
        // Keys that are not ViewItemKind values, or are not handled above, go to the base class.
        base.SetFlag(context, key);
    }
}
