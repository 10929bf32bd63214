using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces;

/// <summary>
/// The projects that a project built by MSBuild references (as the build hands them over: their
/// settings file and built file), read for the test container and the debugger: the context of
/// each one that has VisualGDB settings, with its built file as the target path. Disposing releases
/// the contexts.
/// </summary>
internal class ReferencedProjectContext : IDisposable
{
	readonly List<PathSegments> _Contexts = new List<PathSegments>();

	public ReferencedProjectContext(ReferencedProjectInformation[] projects)
	{
		foreach (var project in projects.EnsureNotNull())
		{
			if (string.IsNullOrEmpty(project.VGDBSettingsFile) || !System.IO.File.Exists(project.VGDBSettingsFile))
				continue;

			// A reference that cannot be read is left out, so the others are still deployed.
			try
			{
				var info = new IDELevelProjectInfoForDebugging { TargetPath = project.TargetPath };
				_Contexts.Add(new PathSegments(VisualGDBProjectSettings2.Load(project.VGDBSettingsFile), AppHost.ActionRunner?.Connections, null, PathSegments.ContextKind.Default, ContextFlags.Default, info));
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to read the settings of " + project.VGDBSettingsFile);
			}
		}
	}

	/// <summary>
	/// The referenced projects whose built files may be deployed with the program.
	/// </summary>
	public IEnumerable<PathSegments> DeployableArtifacts => _Contexts;

	/// <summary>
	/// Tells the debugger where the sources of the referenced projects are.
	/// </summary>
	public void Analyze(IDELevelProjectInfoForDebugging info)
	{
		info.SourceDirMappingsFromReferencedProjects = _Contexts.Select(c => c.CurrentSourceDirMapping).ToArray();
	}

	public void Dispose()
	{
		foreach (var context in _Contexts)
			context.Dispose();
	}
}
