/*
 * Shows a board component as a folder node with a chip icon in the project tree. IsValid accepts
 * an item only when the base check passes and the item is a BoardComponent, and it stores that
 * item in _Board. The nested handler reads _Board: for CopyToProject it returns true when the
 * board is not a local copy, and it runs the command by asking the NRF Connect subsystem to copy
 * the board directory. All other commands go to the base editor.
 */
using ImageIndex = ProjectIcons.ImageIndex;

internal class BoardFolderNode : ProjectItemNodeBase<ProjectContext3, ImageIndex, ExtendedCodeModel.BspTarget>
{
	private BoardComponent _Board;

	public BoardFolderNode(ProjectContext3 context, ParentNode<ProjectContext3> parent, BoardComponent board) : base(context, parent, board, ImageIndex.Chip, ImageIndex.Chip)
	{
		_CommandHandler = new FolderEventHandler(this);
	}

	public override bool IsValid(object item)
	{
		if (!base.IsValid(item))
			return false;

		// This assignment is a side effect of IsValid that the command handler relies on. A
		// non-board item leaves _Board null.
		_Board = item as BoardComponent;
		if (_Board == null)
			return false;

		return true;
	}

	public override ItemProperties GetProperties()
	{
		return new CustomProperties(new FolderBrowseObject(this), _Context, "Board Folder Properties");
	}

	public class FolderBrowseObject : ProjectItemNodeBase<ProjectContext3, ImageIndex, ExtendedCodeModel.BspTarget>.BrowseObject
	{
		private readonly BoardFolderNode _Node;

		public FolderBrowseObject(BoardFolderNode node) : base(node)
		{
			_Node = node;
		}
	}

	public class FolderEventHandler : ProjectItemNodeBase<ProjectContext3, ImageIndex, ExtendedCodeModel.BspTarget>.NodeEditorBase
	{
		private readonly BoardFolderNode _Owner;

		public FolderEventHandler(BoardFolderNode owner) : base(owner)
		{
			_Owner = owner;
		}

		public override bool? GetCheckState(object command)
		{
			if (command is FileCommand cmd && cmd == FileCommand.CopyToProject)
				return !_Owner._Board.IsLocalCopy;

			return base.GetCheckState(command);
		}

		public override void HandleCommand(ICommandSource source, object command)
		{
			if (command is FileCommand cmd && cmd == FileCommand.CopyToProject)
			{
				((NRFConnectSubsystem)(object)_Owner._Config).CopyBoardDirectory(_Owner._Board);
				return;
			}

			base.HandleCommand(source, command);
		}
	}
}
