using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;

/// <summary>
/// The projects that a project references in the solution, read for its debug session: the
/// references themselves, and the context (active configuration) of each one that has VisualGDB
/// settings. A reference whose settings build nothing (a prebuilt binary named by its path) is a
/// prebuilt binary component as well. Disposing releases the contexts.
/// </summary>
internal class ProjectInfoContext : IDisposable
{
	public readonly BuildTarget3 Project;

	public readonly VisualGDBProjectSettings2 Settings;

	public readonly BuildTarget3[] ProjectReferences;

	public readonly PathSegments[] Dependencies;

	public readonly PathSegments[] PrebuiltBinaryComponents;

	public ProjectInfoContext(BuildTarget3 project, VisualGDBProjectSettings2 settings)
	{
		Project = project;
		Settings = settings;
		ProjectReferences = (project?.VCProject?.ReferencedProjectFullPaths).EnsureNotNull().Where(File.Exists).Select(p => new BuildTarget3(p)).ToArray();

		var contexts = new List<PathSegments>();
		foreach (var reference in ProjectReferences)
		{
			// A reference that cannot be read is left out, so the others still reach the debugger.
			try
			{
				var file = reference.GetSettingsFileInfo(reference.ActiveConfiguration);
				if (file.SettingsFileExists)
					contexts.Add(new PathSegments(VisualGDBProjectSettings2.Load(file), AppHost.ActionRunner?.Connections, null, PathSegments.ContextKind.Configuration, ContextFlags.Default, null));
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to read the settings of " + reference.ProjectFilePath);
			}
		}

		Dependencies = contexts.ToArray();
		PrebuiltBinaryComponents = contexts.Where(c => c.Configuration.Build is DummyBuildSubsystemSettings).ToArray();
	}

	/// <summary>
	/// Tells the debugger where the sources of the referenced projects are (their source directory
	/// mappings), so that it finds them as it finds the project's own.
	/// </summary>
	public void ApplyToIDEInfo(IDELevelProjectInfoForDebugging info)
	{
		info.SourceDirMappingsFromReferencedProjects = Dependencies.Select(d => d.CurrentSourceDirMapping).ToArray();
	}

	public void Dispose()
	{
		foreach (var context in Dependencies)
			context.Dispose();
	}
}
