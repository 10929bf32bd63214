using System.Collections.Generic;


/// <summary>
/// Tree node for the project's referenced libraries, shown as a "Components" folder with the
/// packages folder icons; it lists no children of its own.
/// </summary>
internal class f91 : ProjectSettingsBase<FileGroupNode>
{
    public f91(BuildSystemBase buildSystem, FileGroupNode node): base(buildSystem, "Referenced Libraries", ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Open, node, true)
    {
        this.librariesUri = new BrowseSettings("arduino://libraries");
        // The result is discarded.
        this.UpdateFilter(node);
        this.actionHandler = new ActionHandler(this);
    }

    protected override string GetItemName(FileGroupNode node)
    {
        return "Components";
    }

    protected override IEnumerable<IIdentifiable> GetChildren(FileGroupNode node)
    {
        return NodeList.Empty;
    }

    public override bool UpdateFilter(object item)
    {
        return base.UpdateFilter(item);
    }
    

    private class ActionHandler: ICommandHandler
    {
        private f91 owner;

        public ActionHandler(f91 owner)
        {
            this.owner = owner;
        }

        public object Image
        {
            get
            {
                return ProjectTreeCommand.Libraries;
            }
        }

        public void HandleAction(ICommandSource args, object action)
        {
            if (action is CommandGroup)
            {
                CommandGroup group = (CommandGroup)action;
                // Only the two library commands act here; any other CommandGroup value is ignored
                // without error.
                if (group == CommandGroup.ReloadLibraries)
                {
                    ((ArduinoProject)(object)this.owner.Project).CodeModelSource.Reload();
                }
                else if (group == CommandGroup.RefreshLibraries)
                {
                    ((ArduinoProject)(object)this.owner.Project).CodeModelSource.Refresh();
                }
            }
        }

        public bool? CanHandleAction(object action)
        {
            if (action is CommandGroup)
            {
                CommandGroup group = (CommandGroup)action;
                if (group == CommandGroup.ReloadLibraries || group == CommandGroup.RefreshLibraries)
                {
                    return true;
                }
            }
            // Null rather than false leaves unrecognised actions undecided, so other handlers may
            // still claim them.
            return null;
        }
    }

}
