/*
 * Shows one BSP target group as a project explorer node whose label, icon and children come from
 * the group's target and its state. UpdateFilter is called once from the constructor and can be
 * called again with a refreshed group. It swaps in the new group only when the alias still
 * matches, then rebuilds the label, icon and child list. The nested command handler reads the
 * current group's target state both to enable context menu commands and to run them. BrowseObject
 * exposes the loaded BSP package details on the property pages. When dragged, the node carries its
 * group as the drag data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.CMakeClient;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;
using VisualGDB.GUI.Portable.Embedded;

internal class BspProjectNode : FileItemBase, ITargetHolder<ProjectModel2.ProjectTarget>, DragItem
{
    /// <summary>
    /// Replaced on every accepted UpdateFilter call; the command handler and BrowseObject read
    /// through the node, so they always see the latest group.
    /// </summary>
    BspTargetGroup _Group;

    /// <summary>
    /// The drag payload is the group itself, not the node.
    /// </summary>
    object DragItem.Data => _Group;

    public ProjectModel2.ProjectTarget Value2 => _Group.Target;

    public BspProjectNode(CMakeProject project, BspTargetGroup group) : base(project, true)
    {
        _Group = group;
        // The alias always matches here, so this call always goes through and sets the label, icon
        // and children for the first time.
        UpdateFilter(group);
        Commands = new BspCommandHandler(this);
    }

    /// <summary>
    /// Returns false and leaves the node unchanged when the new group's alias differs from the
    /// current one; otherwise it adopts the group and returns true.
    /// </summary>
    public override bool UpdateFilter(object obj)
    {
        BspTargetGroup group = obj as BspTargetGroup;
        if (group?.Alias != _Group.Alias)
            return false;

        _Group = group;
        Path2 = new BrowseSettings(group.UniqueID);
        ShortName = group.Alias;

        CMakeImageIndex? image = null;
        // Suffix precedence: inactive wins over stand-alone, and the device name is shown only for
        // an active shared BSP. For alias "Board" with device "Dev1" the label becomes "Board
        // (Dev1)"; if the device name is null it stays "Board".
        if (group.Target.State is FrameworkKinds.BspData bsp)
        {
            if (bsp.IsInactive)
                ShortName += " (inactive)";
            else if (bsp.IsStandalone)
                ShortName += " (Stand-alone)";
            else
            {
                string deviceName = bsp.DeviceName;
                if (deviceName != null)
                    ShortName = ShortName + " (" + deviceName + ")";
            }

            if (bsp.Translator != null)
                image = CMakeImageIndex.Renesas;
        }

        // Without a translator the image stays null and the chip icon is used.
        IconIndex = image.GetValueOrDefault(CMakeImageIndex.Chip);
        // Children are rebuilt from the group's current target list on every refresh.
        UpdateChildrenRecursively2(_Group.Targets.ToArray());
        return true;
    }

    public override BrowseNode CreateProperties()
    {
        BuildTools.BuildRuleInfo ruleInfo;
        // The rule info returned by GetItems is not used; only the property pages are taken.
        return new PropertyBag(new BrowseObject(this), Label, "BSP Properties") { Pages = project.EditManager.GetItems(this, null, out ruleInfo) };
    }

    public ModifierKeys2 GetAllowedEffects(IEnumerable<DragItem> items)
    {
        // Any dragged item that is not a BSP node blocks the drop. An empty sequence gives null
        // from FirstOrDefault, so it still allows Control.
        if (items.FirstOrDefault(item => !(item is BspProjectNode)) != null)
            return ModifierKeys2.None;
        return ModifierKeys2.Control;
    }

    private class BspCommandHandler : ICommandHandler
    {
        readonly BspProjectNode _Node;

        public BspCommandHandler(BspProjectNode node)
        {
            _Node = node;
        }

        public object CommandGroupId => CommandId.BspContextMenu;

        public void ExecuteCommand(ICommandSource args, object command)
        {
            if (command is CommandId id)
            {
                // The cast throws InvalidCastException if the node was built for a project that is
                // not a BspCMakeProject.
                BspCMakeProject project = (BspCMakeProject)_Node.project;
                switch (id)
                {
                    case CommandId.RetargetBsp:
                        BSPRetargetWindow.Run(project, _Node._Group.Target);
                        return;
                    case CommandId.ManageFrameworks:
                        ManageFrameworkReferencesWindow.Run(project, _Node._Group.Target);
                        return;
                    case CommandId.MakeBspStandalone:
                        project.ProjectView.ConvertToStandaloneProject(_Node._Group.Target);
                        return;
                    case CommandId.RevertBspToShared:
                        project.ProjectView.RevertToShared(_Node._Group.Target);
                        return;
                    case CommandId.ExportBspProject:
                        project.ProjectView.ExportBspCopy(_Node._Group.Target);
                        return;
                    case CommandId.UpdateVendorBsp:
                        // The translator is null when the target state is not BspData; the command
                        // then does nothing.
                        BspTranslator translator = (_Node._Group.Target.State as FrameworkKinds.BspData)?.Translator;
                        if (translator != null)
                        {
                            var buildContext = project.CreateBuildContext(translator);
                            using (var logSink = project.CreateLogSink())
                            {
                                // Only the first update task the provider returns is run. If it
                                // returns none, or the task has no action, nothing happens. The
                                // log sink is disposed afterwards either way.
                                var task = translator.Provider.GetUpdateTasks(AppHost.MainWindow, buildContext, BspUpdateMode.Interactive, logSink).FirstOrDefault();
                                task?.Action?.Invoke();
                            }
                        }
                        return;
                    default:
                        return;
                }
            }

            // Reached only for commands that are not a CommandId, because every CommandId case
            // returns above.
            if (command is CommandGroup group && group == CommandGroup.Backtrace)
                _Node.project.ShowTargetBacktrace(_Node._Group.Target);
        }

        /// <summary>
        /// True or false enables or disables a command; null means this handler does not handle it.
        /// </summary>
        public bool? QueryCommandState(object command)
        {
            if (command is CommandId id)
            {
                var data = _Node._Group.Target.State;
                switch (id)
                {
                    case CommandId.RetargetBsp:
                        return !(data is FrameworkKinds.LibraryData);
                    case CommandId.ManageFrameworks:
                        return true;
                    case CommandId.MakeBspStandalone:
                        // Needs the Custom edition and a BSP that is not yet stand-alone and not a
                        // library. If the state is not BspData, the null-conditional yields null,
                        // which is not equal to false.
                        return EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && (data as FrameworkKinds.BspData)?.IsStandalone == false && !(data is FrameworkKinds.LibraryData);
                    case CommandId.RevertBspToShared:
                        return EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && data is FrameworkKinds.BspData standaloneBsp && standaloneBsp.IsStandalone;
                    case CommandId.ExportBspProject:
                        // Export is offered only for a shared BSP that has no linked project and
                        // is not a library.
                        return EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && data is FrameworkKinds.BspData sharedBsp && !sharedBsp.IsStandalone && (string.IsNullOrEmpty(sharedBsp.LinkedProject) & !(sharedBsp is FrameworkKinds.LibraryData));
                    case CommandId.UpdateVendorBsp:
                        // Execution at the UpdateVendorBsp case only checks for a translator; the
                        // provider type is checked here, when the command is enabled.
                        return (data as FrameworkKinds.BspData)?.Translator?.Provider is RenesasBspProvider;
                    default:
                        return null;
                }
            }

            if (command is CommandGroup group && group == CommandGroup.Backtrace)
                return true;

            return null;
        }
    }

    public class BrowseObject
    {
        readonly BspProjectNode _Item;

        public BrowseObject(BspProjectNode item)
        {
            _Item = item;
        }

        public string Alias => _Item._Group.Alias;

        /// <summary>
        /// Every property below is null when the target is null, its state is not BspData, or no
        /// BSP package is loaded.
        /// </summary>
        private FrameworkKinds.BspData Extension => _Item._Group.Target?.State as FrameworkKinds.BspData;

        public string ID => Extension?.LoadedBsp?.BSP?.PackageID;

        public string Name => Extension?.LoadedBsp?.BSP?.PackageDescription;

        public string Version => Extension?.LoadedBsp?.BSP?.PackageVersion;

        public string Location => Extension?.LoadedBsp?.Directory;

        public string DeviceName => Extension?.DeviceName;
    }
}
