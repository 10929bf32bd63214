using System.Collections.Generic;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// Folder node listing the unit tests of an mbed target or library: a test whose binary was built
/// as a test node, an enabled test without one as "(loading...)", a disabled one as excluded;
/// hidden tests are left out. Its menu adds a new test binary.
/// </summary>
internal class MbedTestsFolderNode : ProjectSettingsBase<MbedTestsFolder>
{
	public MbedTestsFolderNode(MbedProjectSubsystem project, MbedTestsFolder folder)
		: base(project, "Tests", ExternalProjectImages.ExternalProjectImageIndex.Folder_Normal_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Normal_Open, folder, true)
	{
		Path2 = new BrowseSettings(folder.UniqueID);
		UpdateFilter(folder);
		Commands = new TestsFolderCommands(project, folder);
	}

	protected override string GetItemName(MbedTestsFolder folder)
	{
		return "Tests";
	}

	protected override IEnumerable<IIdentifiable> GetChildren(MbedTestsFolder folder)
	{
		var subsystem = (MbedProjectSubsystem)project;
		var result = new List<IIdentifiable>();
		foreach (var test in folder.Library.TestCases)
		{
			var state = subsystem.GetTestCaseState(test.TestCase);
			if (state == MbedTestCaseState.Hidden)
				continue;
			if (test.Node != null && state == MbedTestCaseState.Enabled)
				result.Add(new ProjectFileNode(folder.Context, test));
			else
				result.Add(new TestFileInfo(test.TestCase, state == MbedTestCaseState.Enabled));
		}
		return result;
	}

	public override bool UpdateFilter(object item)
	{
		return base.UpdateFilter(item);
	}

	private class TestsFolderCommands : ICommandHandler
	{
		private readonly MbedProjectSubsystem m_Subsystem;
		private readonly MbedTestsFolder m_Folder;

		public TestsFolderCommands(MbedProjectSubsystem subsystem, MbedTestsFolder folder)
		{
			m_Subsystem = subsystem;
			m_Folder = folder;
		}

		public object CommandGroupId => ProjectTreeCommand.UnitTestMenu;

		public void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is ProjectTreeCommand id && id == ProjectTreeCommand.AddMbedTestBinary)
				m_Subsystem.CodeModel.AddTest(m_Folder.Owner);
		}

		public bool? QueryCommandState(object command)
		{
			if (command is ProjectTreeCommand id && id == ProjectTreeCommand.AddMbedTestBinary)
				return true;
			return null;
		}
	}
}
