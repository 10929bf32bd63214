/*
 * Gives project importers their host services: a message box GUI, a logger wrapping the
 * diagnostics log, temporary file names, percent-sign variable expansion and tool location. Tool
 * paths come from the map passed to the constructor when one is given, otherwise from the
 * importer's registry settings.
 */
using BSPEngine;
using Microsoft.Win32;
using MeldeTia.Tools;
using Dravidor.GUI.WPF;
using System;
using System.Collections.Generic;
using System.DirectoryServices;

class ProjectImportService : IProjectImportService
{
	private readonly Dictionary<string, string> toolOverrides;
	public IBasicGUIService GUI
		{ get { return gui; } }
	public IBasicLoggingService Logger
		{ get { return log; } }

	public ProjectImporterInvocationContext Context { get; }

	private readonly IBasicGUIService gui = new MessageBoxService();
	private readonly IBasicLoggingService log = new LoggingAdapter(Diagnostics2.Log);
	public ProjectImportService(ProjectImporterInvocationContext context, Dictionary<string, string> toolMap = null) { Context = context; toolOverrides = toolMap; }
	public IVariableExpander CreateVariableExpander(Dictionary<string, string> dictionary, VariableExpansionSyntax syntax)
	{
		// Only percent-sign syntax without path transformers is supported; any other value throws
		// ArgumentException.
		if (syntax != VariableExpansionSyntax.PercentSignsWithoutPathTransformers)
			throw new ArgumentException("syntax");
		BuildLogSink expander = new BuildLogSink();
		foreach (var kv in dictionary)
		{
			expander.SetVariableValue(kv.Key, kv.Value);
		}
		return new VariableExpanderWrapper(expander);
  	}
	public string GetTemporaryFileName()
	{
		return AppHost.GetTempFileName();
	}
	public string LocateTool(ProjectReconfigurationTool tool)
	{
		// With a map present the registry is never consulted, and an ID missing from the map
		// throws instead of falling back to the registry.
		if (toolOverrides != null)
			return toolOverrides.GetOrDefault(tool.ID) ?? throw new Exception("Unknown tool: " + tool.ID);
		using (RegistryKey key = ProjectToolLocations.OpenImporterSettingsKey(tool.Importer))
			return ProjectToolLocations.ResolveToolLocation(tool, key);
	}

	private class VariableExpanderWrapper : IVariableExpander
	{
		private readonly BuildLogSink expander;
		public VariableExpanderWrapper(BuildLogSink expander) { this.expander = expander; }
		/// <summary>
		/// Expands percent-delimited variables in text against the sink's built-in substitution
		/// variables.
		/// </summary>
		public string ExpandVariables(string text) { return VariableExpander.Expand(text, VariableExpander.PercentSyntax, expander.BuiltinSubstitutionVariables); }
	}
}
