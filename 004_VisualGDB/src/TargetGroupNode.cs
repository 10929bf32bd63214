/*
 * Displays a ResourceReference as a folder node that groups components and files. Auxiliary
 * targets get gear icons and the name "Targets"; every other type gets package icons and
 * "Components". The children are the visible components followed by file nodes. When a base
 * directory is known, they are regrouped by path. The command handler offers Add Library only on
 * app library groups and forwards it to the ZephyrTarget edit manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.CMakeClient;
using VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect;

internal class TargetGroupNode : FolderItemBase<ResourceReference>
{
    /// <summary>
    /// The icon pair depends only on whether the reference is an auxiliary target.
    /// </summary>
    public TargetGroupNode(NRFConnectCMakeProject p, ResourceReference tgt) : base(p, tgt.Name, (tgt.Type == TargetType.AuxiliaryTarget) ? CMakeImageIndex.Folder_Gear_Closed : CMakeImageIndex.Folder_Package_Closed, (tgt.Type == TargetType.AuxiliaryTarget) ? CMakeImageIndex.Folder_Gear_Open : CMakeImageIndex.Folder_Package_Open, tgt)
    {
        // Browse settings are keyed by the reference's UniqueID.
        Path2 = new BrowseSettings(tgt.UniqueID);
        Commands = new CommandTarget(this);
    }

    protected override string GetItemName(ResourceReference key)
    {
        if (key.Type == TargetType.AuxiliaryTarget)
            return "Targets";
        return "Components";
    }

    protected override IEnumerable<IIdentifiable> GetChildren(ResourceReference reference)
    {
        // A component with no target state is kept, because null is not equal to true. Only
        // components explicitly marked hidden are dropped.
        IEnumerable<IIdentifiable> orderedNodes = reference.Components.Where(IsTargetVisible).Cast<IIdentifiable>();
        if (reference.Files != null)
            orderedNodes = orderedNodes.Concat(reference.Files.EnsureNotNull().Select<string, IIdentifiable>(f => new FileNode(new FolderInfo(UnderlyingObject.BaseDirectory, PathKind.Directory).CreateEntry(f), UnderlyingObject)));

        if (UnderlyingObject.BaseDirectory != null)
            orderedNodes = GetFilteredItems(project.ProjectItemSettings.GroupTargetsByPaths, UnderlyingObject.BaseDirectory, orderedNodes, null, null);

        return orderedNodes;
    }

    public override bool UpdateFilter(object o)
    {
        return base.UpdateFilter(o);
    }

    private bool IsTargetVisible(ProjectModel2.ProjectTarget target)
    {
        return project.EditManager.GetTargetState(target)?.IsHidden != true;
    }

    private class CommandTarget : ICommandHandler
    {
        readonly TargetGroupNode owner;

        public CommandTarget(TargetGroupNode owner)
        {
            this.owner = owner;
        }

        public object CommandGroupId => ProjectTreeCommand.TargetNode;

        public void ExecuteCommand(ICommandSource args, object command)
        {
            if (command is CommandGroup group && group == CommandGroup.AddLibrary)
            {
                (owner.project.EditManager as ZephyrTarget)?.AddLibrary();
            }
        }

        public bool? QueryCommandState(object command)
        {
            if (command is CommandGroup group && group == CommandGroup.AddLibrary)
                return owner.UnderlyingObject.Type == TargetType.AppLibrary;
            return null;
        }
    }
}
