using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB.Backend.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The code model of an Arduino sketch read from the build: the Arduino code model it was made
/// from, the board's build properties, the core's target and what the build told about the sketch
/// (linker script, toolchain, debug information, the libraries it depends on). After a failed
/// query it holds the error instead of a model.
/// </summary>
internal class ProjectNodeContext : ProjectAnalysisResult
{
	public readonly ArduinoCodeModel ArduinoModel;

	/// <summary>
	/// The board's build properties by name (a name given twice keeps its last value).
	/// </summary>
	public readonly Dictionary<string, string> BuildProperties;

	/// <summary>
	/// The target of the board's core, or null when the model has no core.
	/// </summary>
	public CodeModel2.ItemTreeNode CoreTarget;

	/// <summary>
	/// Why the code model could not be read, or null.
	/// </summary>
	public Exception Error;

	public string LinkerScript;

	public ToolchainInfo Toolchain;

	/// <summary>
	/// True when no sketch file is compiled with debug information (-g...).
	/// </summary>
	public bool LacksDebugInfo;

	public ArduinoDependencyCollection Dependencies;

	/// <summary>
	/// After a failed query, the installed packages that a newer installed version supersedes
	/// (shown in the top bar), or null.
	/// </summary>
	public ArduinoPackageProvider.OutdatedPackage[] OutdatedPackages;

	public ProjectNodeContext(ArduinoCodeModel model)
	{
		ArduinoModel = model;
		if (model?.BuildProperties != null)
		{
			BuildProperties = new Dictionary<string, string>();
			foreach (var property in model.BuildProperties.EnsureNotNull())
			{
				if (property?.Key != null)
					BuildProperties[property.Key] = property.Value;
			}
		}
	}
}
