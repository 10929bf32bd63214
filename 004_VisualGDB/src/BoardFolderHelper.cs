internal partial class BoardFolder : j74<ProjectHost, VisualGDB.CMakeClient.CMakeImageIndex, wt.BuildTarget>
{
    /// <summary>
    /// Chip is passed for both image-index arguments of the base, so the same icon is used in both
    /// of those slots.
    /// </summary>
    public BoardFolder(ProjectHost tree, y95<ProjectHost> collection, u95 sourceFolder)
        : base(tree, collection, sourceFolder, VisualGDB.CMakeClient.CMakeImageIndex.Chip, VisualGDB.CMakeClient.CMakeImageIndex.Chip)
    {
        // The handler keeps a back reference to this folder, so its command checks can read the
        // folder's c field.
        n = new BoardFolderCommandHandler(this);
    }

    public override bool LoadSourceItem(object source)
    {
        // Loading fails if the base rejects the source, and also if the source is not a u95, which
        // leaves c null; the command handler reads this.a.c, so it depends on a successful load.
        if (!base.LoadSourceItem(source))
            return false;

        c = source as u95;
        if (c == null)
            return false;

        return true;
    }

    public override PropertyBag CreateProperties()
    {
        return new CustomBrowseObject(new BoardFolderBrowseObject(this), m2, "Board Folder Properties");
    }

    public partial class BoardFolderBrowseObject : BrowseObject
    {
        public BoardFolderBrowseObject(BoardFolder sourceItem)
            : base(sourceItem)
        {
            this.a = sourceItem;
        }
    }

    public partial class BoardFolderCommandHandler : e
    {
        public BoardFolderCommandHandler(BoardFolder folder)
            : base(folder)
        {
            this.a = folder;
        }

        public override System.Nullable<bool> QueryCommandState(object command)
        {
            if (command is BuildAction)
            {
                BuildAction action = (BuildAction)command;
                // Only BuildAction.j1 is decided here, as the negation of c.b; every other
                // command, and any non-BuildAction, goes to the base.
                if (action == BuildAction.j1)
                    return new System.Nullable<bool>(!this.a.c.b);
            }

            return base.QueryCommandState(command);
        }

        public override void ExecuteCommand(ICommandSource context, object command)
        {
            if (command is BuildAction)
            {
                BuildAction action = (BuildAction)command;
                if (action == BuildAction.j1)
                {
                    ((aj3)this.a.p1).u(this.a.c);
                    // Returning here keeps the base from handling j1 after p1 (cast to aj3) has
                    // been given the loaded u95.
                    return;
                }
            }

            base.ExecuteCommand(context, command);
        }
    }
}
