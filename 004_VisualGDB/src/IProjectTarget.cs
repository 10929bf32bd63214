using System.Collections.Generic;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

/// <summary>
/// An app of a Vitis workspace that the project can start, debug and make its startup app (the app
/// nodes of the workspace tree: workspace apps, special apps, imported apps).
/// </summary>
internal interface IProjectTarget
{
	string Title { get; }

	/// <summary>
	/// Marks the app as the project's startup app (true), or takes the mark off.
	/// </summary>
	void Select(bool selected);

	/// <summary>
	/// The ELF file that the app builds (the one that is debugged).
	/// </summary>
	BuildArtifact MainBinary { get; }

	LinkerScriptInfo LinkerScript { get; }

	/// <summary>
	/// The CPU that the debugger attaches to for the app (null when the app does not name one).
	/// </summary>
	string AppDebuggableCpu { get; }

	BrowseSettings ProjectBrowser { get; }

	/// <summary>
	/// The toolchain target (such as "arm-none-eabi") that builds the app in the workspace.
	/// </summary>
	string GetAppToolchain(ParsedVitisWorkspace workspace);

	/// <summary>
	/// Adds the build variables of the app (its path, platform file, CPUs, boot loader, bitstream)
	/// to the project's variables.
	/// </summary>
	void CollectBuildProperties(ParsedVitisWorkspace workspace, Dictionary<string, string> properties);
}
