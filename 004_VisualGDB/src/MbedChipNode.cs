/*
 * Shows an mbed build target as an auto-expanding chip node in the project tree. Its children come
 * from the folder and library sources of the target's folder. The node's Item is the
 * MbedBuildTarget, and that folder is read from the target's metadata. ChipActionHandler handles
 * two actions and passes all others to the base handler: Activate registers the target's platform
 * with the project, and CreateLibrary opens the platform selection dialog. BrowseObjectImpl
 * exposes the source directory and two grouping switches, which write into the active mode
 * settings and redraw the tree.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

internal partial class MbedChipNode : ExternalProjectItem
{
    private MbedBuildTarget Target => (MbedBuildTarget)Item;

    /// <summary>
    /// Null when the target has no metadata or its metadata info is not a FolderNode; the child
    /// source factories then receive null as the folder.
    /// </summary>
    private FolderNode Folder => Target?.Metadata?.Info as FolderNode;

    public MbedChipNode(MbedProject project, MbedBuildTarget target) : base(project, target, true, false)
    {
        AutoExpand = true;
        ImageIndex = ProjectImages.ExternalProjectImageIndex.Chip;
        ActionHandler = new ChipActionHandler(project, target);
    }

    public override ProjectHandle ProjectTarget => new ProjectHandle(((ExtensionFilter)VisualGDBProject).ProjectId);

    public override bool CanAccept(object data)
    {
        if (!base.CanAccept(data))
            return false;
        return true;
    }

    protected override BrowseSource[] GetChildItems()
    {
        // Null results are filtered out, so the node can end up with zero, one or two child
        // sources.
        return new BrowseSource[] { FolderSourceFactory.Create(Target.Owner, Folder), LibrarySourceFactory.Create(Target.Owner, Folder, Item) }.WhereNotNull().ToArray();
    }

    protected override object CreateBrowseObject()
    {
        return new BrowseObjectImpl((MbedProject)VisualGDBProject, this);
    }

    protected override void AppendChildren(List<TreeNodeBase> children)
    {
        base.AppendChildren(children);
    }

    private partial class ChipActionHandler : ExternalProjectItem.ItemActionHandler
    {
        public ChipActionHandler(MbedProject project, MbedBuildTarget target) : base(project, target, null)
        {
            m_Project = project;
            m_Target = target;
        }

        public override bool? GetEnabledState(object action)
        {
            if (action is ChipAction chipAction)
            {
                if (chipAction == ChipAction.Activate)
                    return m_Target?.PlatformName != null;
                if (chipAction == ChipAction.CreateLibrary)
                    return true;
            }
            return base.GetEnabledState(action);
        }

        public override void ExecuteAction(BrowseContext context, object action)
        {
            if (action is ChipAction chipAction)
            {
                if (chipAction == ChipAction.Activate)
                {
                    m_Project.AddTargetPlatform(m_Target.PlatformName, m_Target.PlatformVariant);
                    return;
                }
                if (chipAction == ChipAction.CreateLibrary)
                {
                    // CreateLibrary creates nothing directly; it opens the code model's platform
                    // selection dialog.
                    m_Project.CodeModel.SelectPlatforms();
                    return;
                }
            }
            base.ExecuteAction(context, action);
        }
    }

    private partial class BrowseObjectImpl : ExternalProjectItem.BrowseObject
    {
        public BrowseObjectImpl(MbedProject project, ExternalProjectItem item) : base(project, item)
        {
            _ESP32Project = project;
        }

        public string SourceDirectory => ((MbedChipNode)_Item).Target?.Source?.Directory;

        public bool GroupModulesByPaths
        {
            get { return _Project.ActiveModeSettings.GroupSourcesByPaths; }
            set
            {
                // Returning early on an unchanged value avoids an extra tree refresh; the same
                // guard is used for GroupSourcesByTypes below.
                if (_Project.ActiveModeSettings.GroupSourcesByPaths == value)
                    return;

                _Project.ActiveModeSettings.GroupSourcesByPaths = value;
                _Project.RefreshTree();
            }
        }

        public bool GroupSourcesByTypes
        {
            get { return _Project.ActiveModeSettings.GroupSourcesByTypes; }
            set
            {
                if (_Project.ActiveModeSettings.GroupSourcesByTypes == value)
                    return;

                _Project.ActiveModeSettings.GroupSourcesByTypes = value;
                _Project.RefreshTree();
            }
        }
    }
}
