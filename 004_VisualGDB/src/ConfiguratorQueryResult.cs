using System.Collections.Generic;
using BSPEngine;
using VisualGDB.GUI.Portable.Embedded.Dialogs;

/// <summary>
/// What a smart configurator (BspEngine.QueryConfigurator) reports to the embedded wizard's device
/// page: the vendor tool's properties and their values, the tool's state, and the tool that is
/// missing when it cannot run.
/// </summary>
public struct ConfiguratorQueryResult
{
	public PropertyList Properties;

	/// <summary>
	/// The values of the properties, by full ID (group UniqueID followed by the entry's).
	/// </summary>
	public Dictionary<string, string> Values;

	public StatusReport Status;

	/// <summary>
	/// The vendor tool that is missing or unusable; null when the configurator can run.
	/// </summary>
	public BSPTranslatorModel.ToolError MissingTool;
}
