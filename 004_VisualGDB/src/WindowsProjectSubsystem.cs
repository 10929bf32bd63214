/*
 * Provides a Linux-style project subsystem from backend path segments and Linux project settings.
 * It exposes the settings' alternate sysroot and reads GCC specs through uncached toolchain
 * detection. It also builds project templates from the backend's debug configuration and
 * toolchain. CreateState makes an empty SyncState, and ApplyState later merges that state's
 * device-sourced directories into the project's stored XML property sheet.
 */
using System;
using System.Collections.Generic;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Backend.UserProjectTemplate;
using CppProjectEngine.Reconstructed;

class WindowsProjectSubsystem : ITemplateProvider, IBuildSettingsProvider, IDisposable, ISysrootProvider
{
	readonly PathSegments _Backend;
	public readonly LinuxProjectSubsystemSettings ProjectSettings;

	public WindowsProjectSubsystem(PathSegments backend, LinuxProjectSubsystemSettings settings)
	{
		_Backend = backend;
		ProjectSettings = settings;
	}

	public SysrootSource Sysroot { get { return ProjectSettings.AlternateSysrootSource; } }

	public RawGCCSpecs ReadGccSpecs(ConfigureOptions options)
	{
		return LinuxProjectSubsystem.TryToDetermineToolchainToolsAndMcuNonCached(options).RawSpecs;
	}

	public object CreateState()
	{
		return new SyncState();
	}

	public void ApplyState(BuildManager manager, object state)
	{
		// A state that is not a SyncState becomes null and is ignored; only Linux projects with a
		// directory list are changed.
		var dta = state as SyncState;
		if (dta?.Directories != null && dta.Project.IsLinuxProject)
		{
			var ps = SettingsStore2.GetXMLSettings(dta.Project) ?? new VisualGDBPropertySheet();

			if (ps.SynchronizedDirectories == null)
				ps.SynchronizedDirectories = new List<SynchronizedDirectory>();

			var updatedSet    = new HashSet<string>();
			var deviceToApply = new List<SynchronizedDirectory>();

			foreach (var dir in dta.Directories)
			{
				// Device directories get a new GUID when they have none, so every queued directory
				// carries an ID to match against stored entries.
				if (dir.Source is SyncSourceTypes.Device)
				{
					if (dir.UniqueID == null)
						dir.UniqueID = Guid.NewGuid().ToString();
					deviceToApply.Add(dir);
				}

				if (dir.UniqueID != null)
					updatedSet.Add(dir.UniqueID);
			}

			// Decrementing i after RemoveAt rechecks the slot the next entry shifted into: after
			// removing index 2 of 5, index 2 is tested again.
			for (int i = 0; i < ps.SynchronizedDirectories.Count; i++)
			{
				var already = ps.SynchronizedDirectories[i];

				if (already.UniqueID != null && updatedSet.Contains(already.UniqueID))
					ps.SynchronizedDirectories.RemoveAt(i--);
			}

			// Only device entries are added back, so a stored entry whose ID matches a non-device
			// directory stays removed.
			foreach (var dir in deviceToApply)
				ps.SynchronizedDirectories.Add(dir);

			SettingsStore2.OverrideXMLSettings(dta.Project, ps);
		}
	}

	public void Dispose()
	{
	}

	public UserProjectTemplate CreateProjectTemplate(BuildConfig setup, BuildSettingsProvider buildSettingsGenerator, TemplateOptions transactionContext)
	{
		return new LinuxUserProjectTemplate(_Backend.ProjectDirectory)
		{
			DebugSettings = (object)_Backend.Configuration.Debug as RemoteDebugSubsystemSettings,
			ProjectSettings = ProjectSettings,
			DeploymentDir = PathUtil2.ParentDirectory(((object)_Backend.Configuration.Debug as RemoteDebugSubsystemSettings)?.DeploymentTargetPath),
			ToolchainID = _Backend.ToolchainID,
			BuildSettings = buildSettingsGenerator.CreateBuildSettings(setup, transactionContext)
		};
	}
}
