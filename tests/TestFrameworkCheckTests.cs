using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

[Collection("AppHost")]
public class TestFrameworkCheckTests
{
	class LoadContext : IDataSourceContext
	{
		public int Prompts;
		public BuildTarget3 Source => null;
		public PathSegments Project { get; set; }
		public CMakeProjectModel Target => null;
		public ProjectLoadCheckSettings Settings => null;
		public void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None) => Prompts++;
		public _Ty Create<_Ty>() where _Ty : DataSourceItem, new() => new _Ty();
	}

	static CheckOutcome Check(string testFrameworkID, bool checkTestFrameworks, LoadContext context)
	{
		var previousRunner = AppHost.ActionRunner;
		var settings = new VisualGDBSettings();
		settings.Common.ProjectLoadChecks.CheckTestFrameworks = checkTestFrameworks;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, settings);
		try
		{
			var projectSettings = new VisualGDBProjectSettings2 { Project = new LinuxProjectSubsystemSettings(), TestFrameworkID = testFrameworkID };
			using (context.Project = new PathSegments(projectSettings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
				return new TestFrameworkCheck().Resolve(context);
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	// A Linux project whose settings name a test framework that is neither installed nor offered
	// by the package catalog cannot be repaired: the check fails instead of skipping it.
	[Fact]
	public void AFrameworkThatCannotBeInstalledFailsTheCheck()
	{
		var error = Assert.Throws<Exception>(() => Check("com.example.no-such-framework", true, new LoadContext()));
		Assert.Equal("Don't know how to install com.example.no-such-framework", error.Message);
	}

	// Turned off in the program's settings, the check looks at nothing.
	[Fact]
	public void TheCheckTurnedOffIsSkipped()
	{
		var context = new LoadContext();
		Assert.Equal(CheckOutcome.Skipped, Check("com.example.no-such-framework", false, context));
		Assert.Equal(0, context.Prompts);
	}
}
