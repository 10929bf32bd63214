/*
 * Marks a project source file node as the main sketch when its display name matches the project's
 * MainSketchFile. The match is computed once in the constructor and cached. UpdateFilter rejects
 * the node once the live comparison no longer agrees with the cached flag. The command target
 * offers SetAsMainSketch only on files that are not the main sketch and forwards it to the
 * project. For drag and drop, the node hands over its current file descriptor.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

class MainSketchNode : ProjectItemNode, DragItem
{
    readonly ArduinoProject arduinoProject;
    readonly bool isMainSketch;

    public MainSketchNode(ArduinoProject project,
                          SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file,
                          NullSettingsSerializer serializer)
        : base(project, file, serializer)
    {
        this.arduinoProject = project;
        // The flag is fixed at construction and is never reassigned. UpdateFilter and the command
        // target both rely on this cached value.
        isMainSketch = project.IsSameFile(project.ProjectModeSettings.MainSketchFile, file.DisplayName);

        if (isMainSketch)
            IconIndex = ExternalProjectImages.ExternalProjectImageIndex.File_Arduino_Main;

        Commands = new MainSketchCommandTarget(this);
    }

    object DragItem.Data => CurrentFileDescriptor;

    public override bool UpdateFilter(object key)
    {
        // This returns false when the file's main-sketch status has changed since construction,
        // for example after SetMainSketch names a different file. A null arduinoProject skips the
        // check.
        if (arduinoProject != null && arduinoProject.IsSameFile(arduinoProject.ProjectModeSettings.MainSketchFile, CurrentFileDescriptor.DisplayName) != isMainSketch)
            return false;

        return base.UpdateFilter(key);
    }

    public ModifierKeys2 GetAllowedEffects(IEnumerable<DragItem> items)
    {
        // Control is allowed only when no dragged item is something other than a MainSketchNode.
        // An empty collection therefore also yields Control.
        if (items.Count(i => !(i is MainSketchNode)) == 0)
            return ModifierKeys2.Control;

        return ModifierKeys2.None;
    }

    class MainSketchCommandTarget : ICommandHandler
    {
        readonly MainSketchNode node;

        public MainSketchCommandTarget(MainSketchNode node)
        {
            this.node = node;
        }

        public object CommandGroupId => null;

        public void ExecuteCommand(ICommandSource args, object key)
        {
            if (key is ProjectTreeCommand)
            {
                ProjectTreeCommand id = (ProjectTreeCommand)key;

                // This does nothing for the current main sketch or when the project is not an
                // ArduinoProject.
                if (id == ProjectTreeCommand.SetAsMainSketch && !node.isMainSketch)
                    (node.project as ArduinoProject)?.SetMainSketch(node.CurrentFileDescriptor.DisplayName);
            }
        }

        public bool? QueryCommandState(object key)
        {
            if (key is ProjectTreeCommand)
            {
                ProjectTreeCommand id = (ProjectTreeCommand)key;

                if (id == ProjectTreeCommand.SetAsMainSketch && !node.isMainSketch)
                    return true;
            }

            // There is no base handler here, so every other command gets null.
            return null;
        }
    }
}
