/*
 * Shows a group node in the project tree with its libraries as children and attaches a nested
 * command handler. The handler enables the library reload and refresh commands and runs them by
 * casting the owner's project to ArduinoProject and reloading its code model, passing true for
 * reload and false for refresh.
 */
using System.Collections.Generic;


/// <summary>
/// Tree node for the project's referenced libraries, shown as a "Referenced Libraries" folder with
/// the packages folder icons; it lists the library targets of the group it stands for.
/// </summary>
internal class FileGroupHandler : ProjectSettingsBase<FileGroupNode>
{
    public FileGroupHandler(BuildSystemBase buildSystem, FileGroupNode node): base(buildSystem, "Referenced Libraries", ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Open, node, true)
    {
        this.Path2 = new BrowseSettings("arduino://libraries");
        this.UpdateFilter(node);
        this.Commands = new ActionHandler(this);
    }

    protected override string GetItemName(FileGroupNode node)
    {
        // Every node gets the same name whatever it holds, separate from the "Referenced
        // Libraries" caption passed to the base constructor.
        return "Components";
    }

    protected override IEnumerable<IIdentifiable> GetChildren(FileGroupNode node)
    {
        // The node's Libraries collection is returned as it is, with no filtering or copy.
        return node.Libraries;
    }

    public override bool UpdateFilter(object item)
    {
        return base.UpdateFilter(item);
    }
    

    private class ActionHandler: ICommandHandler
    {
        private FileGroupHandler owner;

        public ActionHandler(FileGroupHandler owner)
        {
            this.owner = owner;
        }

        public object CommandGroupId
        {
            get
            {
                return ProjectTreeCommand.Libraries;
            }
        }

        public void ExecuteCommand(ICommandSource args, object action)
        {
            if (action is CommandGroup)
            {
                CommandGroup group = (CommandGroup)action;
                // The cast goes through object, so an owner project of another type throws
                // InvalidCastException when the command runs.
                if (group == CommandGroup.ReloadLibraries)
                {
                    ((ArduinoProject)(object)this.owner.project).ReloadCodeModel(true, null);
                }
                else if (group == CommandGroup.RefreshLibraries)
                {
                    ((ArduinoProject)(object)this.owner.project).ReloadCodeModel(false, null);
                }
            }
        }

        public bool? QueryCommandState(object action)
        {
            if (action is CommandGroup)
            {
                CommandGroup group = (CommandGroup)action;
                if (group == CommandGroup.ReloadLibraries || group == CommandGroup.RefreshLibraries)
                {
                    return true;
                }
            }
            // Returning null rather than false leaves any other action undecided by this handler.
            return null;
        }
    }

}
