/*
 * Tree node for a TestSubsystem, labelled by its mode, with a command handler whose enabled
 * command depends on that mode. Basic offers switching to the test solution configuration, Debug
 * offers enabling unit tests, and Full offers creating a test component. Enabling goes through
 * Transform, so every selected test node's handler is handled in one UpdateTestComponents call.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using VisualGDB.CMakeClient;
using Dravidor;
using MeldeTia.Tools;

#nullable disable
#pragma warning disable CS8632 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context.

internal class UnitTestsItem : FileItemBase
{
	private TestSubsystem testInfo;

	public TestSubsystem TestInfo { get => testInfo; private set => testInfo = value; }

	public UnitTestsItem(EspIdfCMakeProjectModel parent, TestSubsystem info)
		: base(parent, false)
	{
		IconIndex = VisualGDB.CMakeClient.CMakeImageIndex.UnitTest;
		ShortName = "Unit Tests";
		// Debug appends "(disabled)" and Custom appends "(loading)"; other modes keep the plain
		// label.
		switch (info.Mode)
		{
			case TestSubsystem.TestMode.Debug:
				ShortName += " (disabled)";
				break;
			case TestSubsystem.TestMode.Custom:
				ShortName += " (loading)";
				break;
		}

		Commands = new UnitTestCommands(parent, info);
		TestInfo = info;
		// The ID joins a fixed prefix with the project path. A null Project leaves only the
		// prefix.
		Path2 = new BrowseSettings("esp-idf://tests/" + info.Project?.FullPath);
	}

	/// <summary>
	/// Rejects an entity whose project or mode differs from the current one, so a mode change needs
	/// a new node with a new label suffix.
	/// </summary>
	public override bool UpdateFilter(object projectImportEntity)
	{
		var info = projectImportEntity as TestSubsystem;
		if (info == null)
			return false;
		if (TestInfo != null)
		{
			if (TestInfo.Project != info.Project)
				return false;
			if (TestInfo.Mode != info.Mode)
				return false;
		}
		TestInfo = info;
		return true;
	}

	private class UnitTestCommands : ICommandHandler, ITransformer
	{
		private readonly EspIdfCMakeProjectModel model;
		private readonly TestSubsystem test;

		public object CommandGroupId => CommandId.UnitTests;

		public UnitTestCommands(EspIdfCMakeProjectModel model, TestSubsystem test)
		{
			this.model = model;
			this.test = test;
		}

		/// <summary>
		/// Each command is enabled in exactly one mode; unrecognized commands return null.
		/// </summary>
		public bool? QueryCommandState(object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.SwitchToTestConfiguration:
						return test.Mode == TestSubsystem.TestMode.Basic;
					case CommandId.EnableUnitTests:
						return test.Mode == TestSubsystem.TestMode.Debug;
					case CommandId.CreateTestComponent:
						return test.Mode == TestSubsystem.TestMode.Full;
				}
			}
			return null;
		}

		public void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.SwitchToTestConfiguration:
						// The test configuration name is derived from the active configuration's
						// name, and the platform is kept.
						var activeConfiguration = AppHost.ActionRunner.ActiveSession.FindSolutionConfiguration(default(ConfigurationIdentifier)) ?? throw new Exception("Unable to locate active solution configuration");
						ConfigurationIdentifier testConfiguration = activeConfiguration.Key;
						testConfiguration = new ConfigurationIdentifier(ConfigurationNames.GetTestConfigurationName(testConfiguration.Name), testConfiguration.Platform);
						// Cancelling returns before anything is prepared or switched.
						if (!Dialogs2.Confirm("This will switch the active solution configuration to '" + testConfiguration.Name + "'.\nTo get back to building/debugging the main project, switch the solution configuration back to '" + activeConfiguration.Key.Name + "'.\nProceed?"))
							return;

						// The test configuration is prepared before the lookup so that it can be
						// found and activated; the lookup throws if it is still missing.
						IdfNames.PrepareTestConfiguration(model, out bool created);
						(AppHost.ActionRunner.ActiveSession.FindSolutionConfiguration(testConfiguration) ?? throw new Exception("Could not locate the '" + testConfiguration.Name + "' solution configuration. Please try deleting the .sln file and opening the project file directly. This will re-create the missing test configuration.")).Activate2();
						return;
					case CommandId.EnableUnitTests:
						// Routes a single-node enable through the batching path with only this
						// handler.
						Transform(args, command, new ICommandHandler[] { this }, out ICommandHandler[] handled);
						return;
					case CommandId.CreateTestComponent:
						model.ModelBuilder.CreateTestComponent(test.Project);
						return;
				}
			}
		}

		/// <summary>
		/// Gathers every UnitTestCommands among the handlers and enables all their projects in one
		/// call. For example, three selected test nodes give one call with three projects. Other
		/// handlers are ignored, and handled stays null for other commands.
		/// </summary>
		public void Transform(ICommandSource args, object command, ICommandHandler[] handlers, out ICommandHandler[] handled)
		{
			handled = null;
			if (command is CommandId id && id == CommandId.EnableUnitTests)
			{
				var selected = handlers.OfType<UnitTestCommands>().ToArray();
				model.UpdateTestComponents(selected.ArraySelect(h => h.test.Project), true);
				handled = selected;
			}
		}
	}
}
