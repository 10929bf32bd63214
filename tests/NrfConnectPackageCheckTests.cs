/*
 * Runs the SDK package check of the CMake project loader on a project whose settings name SDK
 * version v2.6.0, with the load-time check switched on or off. LoadContext collects every repair
 * prompt passed to Bind. Check installs a console action runner that carries the chosen settings
 * for the length of one Resolve call, then puts the previous runner back.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using Xunit;

[Collection("AppHost")]
public class NrfConnectPackageCheckTests
{
	/// <summary>
	/// Bind keeps only the prompt and drops the value, kind and options, so the test tells prompts
	/// apart by title alone.
	/// </summary>
	class LoadContext : IDataSourceContext
	{
		public readonly List<RepairPromptBase> Prompts = new List<RepairPromptBase>();
		public BuildTarget3 Source => null;
		public PathSegments Project { get; set; }
		public CMakeProjectModel Target => null;
		public ProjectLoadCheckSettings Settings => null;
		public void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None) => Prompts.Add(prompt);
		public _Ty Create<_Ty>() where _Ty : DataSourceItem, new() => new _Ty();
	}

	static List<RepairPromptBase> Check(bool checksEnabled, CheckOutcome expected)
	{
		var build = new CMakeBuildSubsystemSettings
		{
			ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
			{
				NRFConnectExtension = new CMakeBuildSubsystemSettings.NRFConnectSettings { SDKVersion = "v2.6.0" }
			}
		};
		var settings = new VisualGDBSettings();
		settings.Common.ProjectLoadChecks.CheckNRFConnectPackages = checksEnabled;
		// ActionRunner is static, so the previous runner is restored in finally even when Resolve
		// or an assertion throws.
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, settings);
		try
		{
			using (var project = new PathSegments(new VisualGDBProjectSettings2 { Build = build }, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			{
				var context = new LoadContext { Project = project };
				Assert.Equal(expected, new NrfConnectSdk.NrfConnectPackageCheck().Resolve(context));
				return context.Prompts;
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	// A project on an SDK version that no checkout root holds is offered the SDK's installation
	// (west checkout); with the check switched off in the settings nothing is offered.
	[Fact]
	public void OffersAMissingSdkOnlyWhileTheCheckIsOn()
	{
		// With checks on, Resolve reports Done and binds a prompt titled with the version from the
		// settings. With checks off, it reports Skipped and binds none.
		Assert.Contains(Check(true, CheckOutcome.Done), p => p.Title == "Missing NRFConnect v2.6.0");
		Assert.Empty(Check(false, CheckOutcome.Skipped));
	}
}
