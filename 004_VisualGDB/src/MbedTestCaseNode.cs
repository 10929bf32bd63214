/*
 * Shows one mbed test case in the project tree: an enabled test gets a test icon and a loading
 * label, and a disabled one gets an excluded-test icon and a label from the file cache. The node
 * keeps whatever test info SetLabel accepts. Its nested command handler offers only the enable
 * command and passes the selected test cases to the project to mark them enabled.
 */
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using MeldeTia.Tools;

class MbedTestCaseNode : ProjectTreeItemWithLabelEditing
{
	private MbedTestCaseForSingleProject m_TestCaseInfo;

	public MbedTestCaseForSingleProject TestCaseInfo
	{
		get
		{ 
			return m_TestCaseInfo;
		}
		private set
		{
			m_TestCaseInfo = value;
		}
	}

	public MbedTestCaseNode(EmbeddedProject ext, MbedTestCaseForSingleProject test) : base(ext, false)
	{
		if (test.Enabled)
		{
			ImageIndex = ProjectTreeImageList.ImageIndex.Test;
			m_Label = test.Item.Name + " (loading...)";
		}
		else
		{
			ImageIndex = ProjectTreeImageList.ImageIndex.ExcludedTest;
			m_Label = SharedDataCaches.TryGetFromFileCache(test.Item.FullPath);
		}
		CommandHandler = new MbedTestCaseItem(ext, test);
	}
	/// <summary>
	/// Only a MbedTestCaseForSingleProject is accepted. The constructor leaves TestCaseInfo null,
	/// so the first call always stores the value; later calls are refused unless both the name and
	/// Enabled match the stored info.
	/// </summary>
	public override bool SetLabel(object labelobj)
	{
		if (!(labelobj is MbedTestCaseForSingleProject testCase))
			return false;

		if (TestCaseInfo != null)
		{
			if (TestCaseInfo.Item.Name != testCase.Item.Name)
				return false;

			if (TestCaseInfo.Enabled != testCase.Enabled)
				return false;
		}

		TestCaseInfo = testCase;
		return true;
	}

	class MbedTestCaseItem : ITreeBrowserExec, ITreeBrowserQueryStatus, IMbedTestCaseItem
	{
		private readonly EmbeddedProject m_Ext;
		private readonly MbedTestCaseForSingleProject m_TestCaseInfo;

		public object NodeKind => PropertyTreeViewMessage.TestCaseContext;

		public MbedTestCase TestCase => m_TestCaseInfo.Item;

		public MbedTestCaseItem(EmbeddedProject ext, MbedTestCaseForSingleProject testCaseInfo)
		{
			m_Ext = ext;
			m_TestCaseInfo = testCaseInfo;
		}

		/// <summary>
		/// Returns true only for EnableTheFile; every other command gets null, not false.
		/// </summary>
		public bool? CanExecute(object commandIdentity)
		{
			if (commandIdentity is PropertyTreeViewMessage cmd && cmd == PropertyTreeViewMessage.EnableTheFile)
				return true;

			return null;
		}

		/// <summary>
		/// Runs the enable logic on a one-item selection holding just this handler, and the
		/// affected array is then discarded.
		/// </summary>
		public void Execute(ITreeBrowserSite _, object action)
		{
			ApplyStateToChildren(_, action, new MbedTestCaseItem[] { this }, out ITreeBrowserExec[] affected);
		}

		public void ApplyStateToChildren(ITreeBrowserSite _, object action, ITreeBrowserExec[] selection, out ITreeBrowserExec[] affected)
		{
			affected = null;
			if (action is PropertyTreeViewMessage cmd && cmd == PropertyTreeViewMessage.EnableTheFile)
			{
				// Items that are not IMbedTestCaseItem are dropped here, so they are neither
				// enabled nor reported in affected.
				var testcases = selection.OfType<IMbedTestCaseItem>().ToArray();
				m_Ext.SetTestsState(DataExtensions.ArraySelect(testcases, t => t.TestCase), MbedTestCaseState.Enabled);
				affected = testcases;
			}
		}
	}
}
