/*
 * A tree-browser page that shows a project configuration's SPIFFS partition as read-only offset
 * and size properties, plus two switches that control whether the partition is built and
 * programmed automatically. AcceptSelection stores the selected object as a ProjectConfig. The
 * browse object and the node handler both read that stored field without a null check, so a config
 * must be selected before their properties or actions are used. The switches write into the
 * Arduino build or deploy settings and raise a settings-changed notification. The handler takes
 * the SPIFFSFolderProperties action and opens the settings page for the partition.
 */
using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

internal class FolderPropertiesPage : TreeBrowserBase<TreeItem, Icons.ImageIndex, NodeData>
{
    private ProjectConfig selectedConfig;

    public FolderPropertiesPage(ProjectHost c, NodeList<TreeItem> a, ProjectConfig b)
        : base(c, a, b, Icons.ImageIndex.Tree, Icons.ImageIndex.Tree)
    {
        actionHandler = new FolderNodeHandler(this);
    }

    public override bool AcceptSelection(object o)
    {
        if (!base.AcceptSelection(o))
            return false;
        // selectedConfig becomes null when the base accepts an object that is not a ProjectConfig.
        selectedConfig = o as ProjectConfig;
        return true;
    }

    public override PropertySheet CreateProperties() => new PropertySheetPage(new FolderBrowseObject(this), context, "Folder Properties");

    public class FolderBrowseObject : TreeBrowserBase<TreeItem, Icons.ImageIndex, NodeData>.BrowseObject
    {
        private readonly FolderPropertiesPage page;

        public FolderBrowseObject(FolderPropertiesPage a) : base(a) => this.page = a;

        Partitions.PartitionDescriptor Partition => page.selectedConfig.SpiffsPartition;

        public string PartitionName => Partition.name;

        [Label("SPIFFS Partition Offset", null)]
        public string PartitionOffset => Partition.imageOffset?.ToString() ?? string.Format("0x{0:x8}", Partition.imagePartitionOffset);

        [Label("SPIFFS Partition Size", null)]
        public string PartitionSize => Partition.imageOffset?.ToString() ?? string.Format("0x{0:x8}", Partition.imagePartitionSize);

        public bool AutoBuildSpiffsPartition
        {
            get
            {
                // Reads false when the build settings are not Arduino ones, because the
                // null-conditional result is compared with true.
                return (page.target.SettingsStore.BuildSettings as ArduinoBuildSubsystemSettings)?.AutoBuildSPIFFSPartition == true;
            }
            set
            {
                // For non-Arduino settings the value is silently dropped, and the change
                // notification is raised only after a write.
                if (page.target.SettingsStore.BuildSettings is ArduinoBuildSubsystemSettings s)
                {
                    s.AutoBuildSPIFFSPartition = value;
                    page.target.RaiseSettingsChanged();
                }
            }
        }

        public bool AutoProgramSpiffsPartition
        {
            get
            {
                return (page.target.SettingsStore.DeploySettings as ArduinoProjectSubsystemSettings)?.AutoProgramSPIFFSPartition == true;
            }
            set
            {
                if (page.target.SettingsStore.DeploySettings is ArduinoProjectSubsystemSettings s)
                {
                    s.AutoProgramSPIFFSPartition = value;
                    page.target.RaiseSettingsChanged();
                }
            }
        }
    }

    public class FolderNodeHandler : TreeBrowserBase<TreeItem, Icons.ImageIndex, NodeData>.NodeHandlerBase
    {
        private readonly FolderPropertiesPage page;

        public FolderNodeHandler(FolderPropertiesPage c) : base(c)
        {
            page = c;
        }

        public override Nullable<bool> CanPerformAction(object a)
        {
            if (a is NodeKind)
            {
                NodeKind b = (NodeKind) a;
                // Only SPIFFSFolderProperties is claimed here; any other kind, or an object that
                // is not a NodeKind, goes to the base handler.
                if (b == NodeKind.SPIFFSFolderProperties)
                    return true;
            }
            return base.CanPerformAction(a);
        }

        public override void PerformAction(ActionContext context, object d)
        {
            if (d is NodeKind)
            {
                NodeKind c = (NodeKind) d;
                if (c == NodeKind.SPIFFSFolderProperties)
                {
                    ((ProjectHost)page.target).ShowSettingsPage(page.selectedConfig.SpiffsPartition);
                    // Returning here keeps the base handler from also receiving this action.
                    return;
                }
            }
            base.PerformAction(context, d);
        }
    }
}
