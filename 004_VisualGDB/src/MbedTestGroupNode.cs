/*
 * Shows an mbed test group in the project tree and lets the user disable, run, debug or open it.
 * The node exposes its root as TestGroup and builds a browse object whose ShortName is the group's
 * test name. Executing the node sends the group to the project's test runner. Its nested command
 * handler says which commands apply, opens the group's path in the editor, and hands selected
 * items to the project to disable or run.
 */
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

class MbedTestGroupNode : EditableProjectTreeItem, ITestContainerNode
{
	/// <summary>
	/// Null when the root given to the constructor is not an MbedTestRoot.
	/// </summary>
	public MbedTestRoot TestGroup => m_Root as MbedTestRoot;
	public MbedTestGroupNode(EmbeddedProject ext, MbedTestRoot root) : base(ext, root, true, false)
	{
		ImageIndex = ProjectTreeImageList.ImageIndex.Test;
		CommandHandler = new MbedTestGroupItem(ext, root);
	}

	protected override ProjectTreeNodeAction[] GetListOfAvailableActions() => new ProjectTreeNodeAction[0];

	protected override object CreateBrowseObject()
	{
		return new BrowseObjectImpl((EmbeddedProject)m_Project, this);
	}

	public override ProjectTreeItemKind ItemKind => ProjectTreeItemKind.TestGroup;

	public override void ExecuteCommand(bool debug)
	{
		((IMbedTestRunner)m_Project.TestRunner).RunTestGroup(TestGroup);
	}

	public class BrowseObjectImpl : BrowseObject
	{
		private readonly EmbeddedProject _MbedProject;
		private readonly MbedTestGroupNode _MbedItem;

		public BrowseObjectImpl(EmbeddedProject project, MbedTestGroupNode item) : base(project, item)
		{
			_MbedProject = project;
			_MbedItem = item;
		}

		public string ShortName => _MbedItem.TestGroup?.Test?.Item.Name;
	}

	private class MbedTestGroupItem : ProjectTreeItemCommandHandler, IMbedTestCaseItem, ITreeBrowserExec, ITreeBrowserQueryStatus
	{
		private readonly EmbeddedProject m_Ext;
		private readonly MbedTestRoot m_Group;

		/// <summary>
		/// Falls back to default(MbedTestCase) when the group has no Test.
		/// </summary>
		public MbedTestCase TestCase => m_Group.Test?.Item ?? default(MbedTestCase);

		public MbedTestGroupItem(EmbeddedProject ext, MbedTestRoot group) : base(ext, group, PropertyTreeViewMessage.EditProperties)
		{
			m_Ext = ext;
			m_Group = group;
		}

		/// <summary>
		/// Claims disable, run, debug and open; any other command is left to the base handler.
		/// </summary>
		public override bool? CanExecute(object commandIdentity)
		{
			if (commandIdentity is PropertyTreeViewMessage cmd)
			{
				switch (cmd)
				{
					case PropertyTreeViewMessage.DisableTheFile:
					case PropertyTreeViewMessage.RunTests:
					case PropertyTreeViewMessage.DebugTests:
					case PropertyTreeViewMessage.OpenFile:
						return true;
				}
			}

			return base.CanExecute(commandIdentity);
		}

		public override void OpenOnActivate(ITreeBrowserSite _, object action)
		{
			if (action is PropertyTreeViewMessage cmd && cmd == PropertyTreeViewMessage.OpenFile)
			{
				EditorHelper.OpenFile(null, false, false, m_Group.FullPath, -1);
				return;
			}

			base.OpenOnActivate(_, action);
		}

		public void ApplyStateToChildren(ITreeBrowserSite _, object action, ITreeBrowserExec[] selection, out ITreeBrowserExec[] affected)
		{
			affected = null;
			if (!(action is PropertyTreeViewMessage cmd))
				return;

			if (cmd == PropertyTreeViewMessage.DisableTheFile)
			{
				// Filters by the shared interface, so both single test case items and group items
				// in the selection are disabled.
				var tests = selection.OfType<IMbedTestCaseItem>().ToArray();
				m_Ext.SetTestsState(DataExtensions.ArraySelect(tests, t => t.TestCase), MbedTestCaseState.Disabled);
				affected = tests;
				return;
			}

			if (cmd != PropertyTreeViewMessage.RunTests && cmd != PropertyTreeViewMessage.DebugTests)
				return;

			// Unlike disabling, only group items are run here; selected single test cases are
			// skipped and left out of affected.
			var groups = selection.OfType<MbedTestGroupItem>().ToArray();
			// DebugTests selects Debug mode, and RunTests selects Run mode.
			m_Ext.RunTests(DataExtensions.ArraySelect(groups, g => g.TestCase),
				cmd == PropertyTreeViewMessage.DebugTests ? MbedUnitTestBuildContext.UnitTestMode.Debug : MbedUnitTestBuildContext.UnitTestMode.Run);
			affected = groups;
		}
	}
}
