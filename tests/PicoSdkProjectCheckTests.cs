/*
 * Tests that PicoSdkProjectCheck offers the Pico build tools only to SDK versions before 2.1.0,
 * and only when the tools package is not installed. Check builds CMake settings with a manually
 * sourced Pico SDK of the given version. It then opens a PathSegments context while a console
 * action runner is swapped into AppHost, and runs the check through LoadContext, which collects
 * every prompt passed to Bind.
 */
using System.Collections.Generic;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.Integration.RaspberryPi.Tools;
using Xunit;

[Collection("AppHost")]
public class PicoSdkProjectCheckTests
{
	class LoadContext : IDataSourceContext
	{
		public readonly List<RepairPromptBase> Prompts = new List<RepairPromptBase>();
		public BuildTarget3 Source => null;
		public PathSegments Project { get; set; }
		public CMakeProjectModel Target => null;
		public ProjectLoadCheckSettings Settings => null;
		/// <summary>
		/// Records only the prompt; the value, kind and options are ignored.
		/// </summary>
		public void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None) => Prompts.Add(prompt);
		public _Ty Create<_Ty>() where _Ty : DataSourceItem, new() => new _Ty();
	}

	static List<RepairPromptBase> Check(string sdkVersion)
	{
		var build = new CMakeBuildSubsystemSettings
		{
			ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
			{
				Extension = new PicoSDKSettingsExtension { SDK = new PicoSDKReference { Source = PicoSDKSource.Manual, Version = sdkVersion } }
			}
		};
		// AppHost.ActionRunner is shared global state, so it is put back in finally; the "AppHost"
		// collection keeps xUnit from running these tests in parallel with one another.
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var project = new PathSegments(new VisualGDBProjectSettings2 { Build = build }, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			{
				var context = new LoadContext { Project = project };
				// The check must report Done for both versions; the prompts it collected are then
				// returned.
				Assert.Equal(CheckOutcome.Done, new PicoSdkProjectCheck().Resolve(context));
				return context.Prompts;
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	// SDKs before 2.1.0 need the separate Pico build tools package: a project on one is offered the
	// tools when the package is not installed, a project on 2.1.0 is not.
	[Fact]
	public void OffersTheBuildToolsOnlyToSdksBefore210()
	{
		// A non-null package URL is taken to mean the tools are installed, so the older SDK should
		// then get no prompt instead of one.
		bool toolsInstalled = PicoSdkManager.GetPackageUrl(false) != null;
		Assert.Empty(Check("2.1.0"));
		Assert.Equal(toolsInstalled ? 0 : 1, Check("2.0.0").Count);
	}
}
