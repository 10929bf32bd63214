/*
 * Checks a ProjectImportService made for a project update with a map from tool IDs to paths: its
 * percent-sign variable expander, its refusal of Makefile syntax, and tool lookup by ID.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using Xunit;

public class ProjectImportServiceTests
{
	class NamedTool : ProjectReconfigurationTool
	{
		/// <summary>
		/// Throws if asked to detect a location, so the test shows LocateTool answers from the
		/// given map alone.
		/// </summary>
		public override string TryDetectLocation(IBasicGUIService gui) => throw new InvalidOperationException("the registry is not to be read");
	}

	[Fact]
	public void AnImporterExpandsPercentVariablesAndFindsItsToolsInTheGivenMap()
	{
		var service = new ProjectImportService(ProjectImporterInvocationContext.ProjectUpdate, new Dictionary<string, string> { { "cubemx", @"C:\Tools\CubeMX.exe" } });

		var expander = service.CreateVariableExpander(new Dictionary<string, string> { { "PROJECT", "blink" } }, VariableExpansionSyntax.PercentSignsWithoutPathTransformers);
		// Names match regardless of case: %PROJECT% and %project% both become blink, while the
		// unknown %OTHER% stays as written.
		Assert.Equal("blink/blink.ioc %OTHER%", expander.ExpandVariables("%PROJECT%/%project%.ioc %OTHER%"));
		Assert.Throws<ArgumentException>(() => service.CreateVariableExpander(new Dictionary<string, string>(), VariableExpansionSyntax.Makefile));

		Assert.Equal(@"C:\Tools\CubeMX.exe", service.LocateTool(new NamedTool { ID = "cubemx" }));
		Assert.Equal("Unknown tool: keil", Assert.Throws<Exception>(() => service.LocateTool(new NamedTool { ID = "keil" })).Message);
	}
}
