/*
 * Shows a board target as a project-tree folder with chip icons, a property page and a command
 * handler. UpdateFilter accepts an object only when the base filter passes and the object is a
 * BoardTarget, and it caches that board in the board field. The command handler reads the cached
 * board to decide whether "copy to project" is offered. It performs the copy through the NRF
 * Connect project.
 */
using VisualGDB.CMakeClient;

internal class BoardFolderNode : FolderNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    BoardTarget board;

    public BoardFolderNode(CMakeProject project, IProjectAnalyzer<CMakeProject> analyzer, BoardTarget component)
        : base(project, analyzer, component, CMakeImageIndex.Chip, CMakeImageIndex.Chip)
    {
        // Commands is set inside the constructor, after base construction, because the handler
        // keeps a reference to this node.
        Commands = new BoardFolderCommandTarget(this);
    }

    public override bool UpdateFilter(object o)
    {
        // The base filter is checked first. A rejected or non-BoardTarget object leaves the
        // previously cached board in place.
        if (!base.UpdateFilter(o))
            return false;
        var candidate = o as BoardTarget;
        if (candidate == null)
            return false;
        // The command handler reads this field on every query and execution, so the commands
        // depend on UpdateFilter having accepted a board first.
        board = candidate;
        return true;
    }

    public override BrowseNode CreateProperties()
    {
        return new PropertyBag(new BoardFolderProperties(this), Label, "Board Folder Properties");
    }

    public class BoardFolderProperties : FolderNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.BrowseObject
    {
        readonly BoardFolderNode owner;

        public BoardFolderProperties(BoardFolderNode owner) : base(owner)
        {
            this.owner = owner;
        }
    }

    public class BoardFolderCommandTarget : FolderNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FolderCommandHandler
    {
        readonly BoardFolderNode owner;

        public BoardFolderCommandTarget(BoardFolderNode owner) : base(owner)
        {
            this.owner = owner;
        }

        public override bool? QueryCommandState(object command)
        {
            // The copy command is enabled only while the board's files are not already local to
            // the project.
            if (command is CommandId id && id == CommandId.CopyToProject)
                return !owner.board.OwnsLocalFiles;
            return base.QueryCommandState(command);
        }

        public override void ExecuteCommand(ICommandSource args, object command)
        {
            if (command is CommandId id && id == CommandId.CopyToProject)
            {
                ((NRFConnectCMakeProject)owner.project).CopyBoardDirectory(owner.board);
                return;
            }
            base.ExecuteCommand(args, command);
        }
    }
}
