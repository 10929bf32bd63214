/*
 * Registers the remote debug subsystem. It creates the debug session for a project whose
 * configuration holds remote debug settings, and it turns any prior settings into fresh remote
 * settings. ApplyProjectInfo walks each project dependency, records its artifact, and collects its
 * debug-triggered synchronized directories, pointing their transfers at the dependency's build
 * host.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExpressions;
using VisualGDBExtensibility;
using MeldeTia.Tools;
using VisualGDBProjectHelpers;

class RemoteDebugSubsystem : DebugSettings, IConverterInfo, IProjectInfoSink
{
	public DebugSubsystemBase CreateSubsystem(ProjectContext4 context, ISubsystem subsystem, BuildSubsystemBase buildSubsystem)
	{
		// Any other settings type, or null, raises an exception, so no session is built from the
		// wrong settings.
		var remote = context.Configuration.Debug as RemoteDebugSubsystemSettings;
		if (remote == null)
			throw new Exception("Invalid VisualGDB settings - expected " + nameof(RemoteDebugSubsystemSettings));

		return new RemoteDebugSession(context, remote, subsystem, buildSubsystem);
	}

	public string Name => "com.visualgdb.debug.remote";
	public Type[] SupportedTypes => new[] { typeof(RemoteDebugSubsystemSettings) };

	public Type ResultType => typeof(RemoteDebugSubsystemPreferences);

	public object Convert(object existingSettings)
	{
		// The existing settings are not read, and every call returns new default settings.
		return new RemoteDebugSubsystemSettings();
	}

	public void ApplyProjectInfo(ProjectInfoContext projectInfo, IDELevelProjectInfoForDebugging debugInfo)
	{
		Diagnostics2.Log.Info("Locating deployed dependencies for project...");

		foreach (PathSegments proj in projectInfo.Dependencies)
		{
			try
			{
				var location = DebugInfoBuilder.CreateDependentArtifact(proj);
				// A dependency without an artifact is skipped, so its synchronized directories are
				// not collected either.
				if (location == null)
					continue;

				debugInfo.DependentArtifacts.Add(location);

				foreach (var dir in proj.GetSynchronizedDirectories(DirectorySyncTriggers.Debug).EnsureNotNull())
					if (dir.TransferAction != null)
					{
						// The transfer action is changed in place, so it targets the dependency's
						// build host before the directory is added.
						dir.TransferAction.RemoteHost = proj.BuildHost;
						debugInfo.SynchronizedDirectoriesFromReferences.Add(dir);
					}
			}
			catch (Exception ex)
			{
				// A failure is logged and the loop goes on to the next dependency. An artifact
				// already added for the failing dependency stays in the list.
				Diagnostics2.Log.Error(ex, "failed to extract deployment settings for a dependency");
			}
		}
	}
}
