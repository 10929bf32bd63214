/*
 * Builds a VC project from objects that answer member calls by name, then checks that
 * ToolchainProfileCheck reports a Makefile configuration on that platform as a single
 * "Inconsistent Configuration Type" prompt and finishes with Done. The shared action runner is
 * swapped for the check and restored afterwards.
 */
using System.Collections.Generic;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;
using Xunit;

[Collection("AppHost")]
public class ToolchainProfileCheckTests
{
	/// <summary>
	/// Records each prompt passed to Bind; of the members, only Source is set.
	/// </summary>
	class LoadContext : IDataSourceContext
	{
		public readonly List<RepairPromptBase> Prompts = new List<RepairPromptBase>();
		public BuildTarget3 Source { get; set; }
		public PathSegments Project => null;
		public CMakeProjectModel Target => null;
		public ProjectLoadCheckSettings Settings => null;
		public void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None) => Prompts.Add(prompt);
		public _Ty Create<_Ty>() where _Ty : DataSourceItem, new() => new _Ty();
	}

	// A configuration of the VisualGDB platform (the MSBuild one) that is built by a Makefile is
	// reported as inconsistent, before its toolchain profile would be looked at.
	[Fact]
	public void AMakefileConfigurationOnTheVisualGDBPlatformIsReportedAsInconsistent()
	{
		// Members are answered by name and any other name returns null; every macro expansion
		// returns the same pipe-separated string, whose last field is Makefile.
		var configuration = MemoryExplorerTests.Answering<IVCConfiguration>.Make((name, args) =>
			name == "get_NameIncludingPlatform" ? "Debug|VisualGDB" :
			name == "get_PlatformName" ? "VisualGDB" :
			name == "ExpandMacros" ? "app-Debug.vgdbsettings|||com.example.toolchain|1.0|Makefile" : null);
		var vcProject = MemoryExplorerTests.Answering<IVCProject>.Make((name, args) => name == "get_Configurations" ? new[] { configuration } : null);

		// Saved so the finally block can put it back even when an assert fails.
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			var context = new LoadContext { Source = new BuildTarget3("app.vcxproj", vcProject) { ActiveConfiguration = "Debug|VisualGDB" } };
			Assert.Equal(CheckOutcome.Done, new ToolchainProfileCheck().Resolve(context));
			Assert.Equal("Inconsistent Configuration Type", Assert.Single(context.Prompts).Title);
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}
}
