using System.Collections.Generic;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.WPF.Embedded;
using Xunit;

/// <summary>
/// The load check of an ESP-IDF project's checkout: which projects it looks at, and that it stops
/// before looking for the checkout when there is no toolchain to find it in.
/// </summary>
[Collection("AppHost")]
public class EspIdfCheckoutCheckTests
{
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

	static CheckOutcome Check(BuildSubsystemSettingsBase build, bool checksEnabled = true)
	{
		var settings = new VisualGDBSettings();
		settings.Common.ProjectLoadChecks.CheckESPIDFCheckouts = checksEnabled;
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, settings);
		try
		{
			using (var project = new PathSegments(new VisualGDBProjectSettings2 { Build = build }, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			{
				var context = new LoadContext { Project = project };
				var outcome = new EspIdfCheckoutCheck().Resolve(context);
				Assert.Empty(context.Prompts);
				return outcome;
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	// The checkout is read from the CMake project's ESP-IDF settings or from the non-CMake ESP-IDF
	// build settings; other projects pass, and with no toolchain the check cannot finish.
	[Fact]
	public void LooksOnlyAtEspIdfProjectsAndNeedsTheirToolchain()
	{
		var checkout = new IDFCheckoutDatabase.IDFCheckout { Version = "v5.1", Subdirectory = "esp-idf/v5.1" };
		var cmake = new CMakeBuildSubsystemSettings
		{
			ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
			{
				ESPIDFExtension = new CMakeBuildSubsystemSettings.ESPIDFSettings { IDFCheckout = checkout }
			}
		};

		Assert.Equal(CheckOutcome.Incomplete, Check(cmake));
		Assert.Equal(CheckOutcome.Incomplete, Check(new ESPIDFBuildSubsystemSettings { IDFCheckout = checkout }));
		Assert.Equal(CheckOutcome.Done, Check(new CMakeBuildSubsystemSettings()));
		Assert.Equal(CheckOutcome.Skipped, Check(cmake, false));
	}
}
