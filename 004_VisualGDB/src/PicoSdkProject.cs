/*
 * Adapts a CMake project built on the Pico SDK: it reads the SDK location from the CMake cache
 * entry PICO_SDK_PATH into SdkDirectory, which header discovery and ApplySdkPatches then depend
 * on. With no cache entry, SdkDirectory stays null, so discovery adds nothing and patching fails.
 * Startup targets are chosen among targets not owned by the SDK itself, and targets tagged with
 * PioHeaderInfo become extra CMake dependencies. When a model has PIO placeholders but no PIO
 * headers, a top bar offers to patch the SDK and reload the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using GardaTec.Dialogs;
using GardaTec.Terminal;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi;
using VisualGDB.Integration.RaspberryPi.Project;
using VisualGDB.Integration.RaspberryPi.Subsystems;

internal class PicoSdkProject : BoardKey
{
	PicoSDKSettingsExtension m_PicoSDKExtension;

	public PicoSdkProject(ProjectSourceContext context, VisualGDBProjectSettings2 projectSettings, PicoSDKSettingsExtension extension, GDBSettings gdbSettings) : base(context, projectSettings, gdbSettings)
	{
		this.m_PicoSDKExtension = extension; this.UsingCMake = true; this.m_TargetDevices = new ProjectItemFactory();
	}

	protected override TargetSubsystemBase CreateSettingsPanel()
	{
		return new PicoCMakeSubsystem(this);
	}

	public static bool IsPicoSdkProject(BuildModel.BuildConfiguration configuration)
	{
		// A null configuration yields false, so such targets count as user targets.
		return configuration?.SdkType == "pico_sdk";
	}

	protected override CMakeTargetItem FindStartupTarget(BuildModel model, bool includeAllTargets, ResolutionStatus status, CMakeCacheFile cache)
	{
		// The existing tree is kept if it accepts the new model; a null tree or one of another
		// type makes the ?. chain give null, so a fresh tree is built.
		if ((TargetTree as CMakeTargetTree)?.TryBindMainModel(model) != true)
		{
			((ProjectHost)this).TargetTree = new CMakeTargetTree(this, model);
		}

		var tree = TargetTree as CMakeTargetTree;
		// The property is only assigned when it changes.
		if (tree.IncludeAllTargets != includeAllTargets)
		{
			tree.IncludeAllTargets = includeAllTargets;
		}

		// Targets configured by the SDK itself are excluded; a target with no Target or
		// Configuration stays in the list.
		var targets = BoardKey.GetTargets(TargetTree).Where(t => !IsPicoSdkProject(t.Target?.Configuration)).ToArray();
		// The user's saved startup target wins by name; otherwise the first executable is used,
		// and null comes back if there is none.
		var result = targets.FirstOrDefault(t => CMakeTargetItem.GetTargetName(t.Target) == UserSettings.StartupTarget);
		if (result == null)
		{
			result = targets.FirstOrDefault(t => t.IsExecutable);
		}
		return result;
	}

	public string SdkDirectory
	{
		get;
		private set;
	}

	protected override void LoadSdkDirectory(CMakeCacheFile cache, LoadContext context)
	{
		base.LoadSdkDirectory(cache, context);
		string directory = cache.Entries?.FirstOrDefault(e => e.Name == "PICO_SDK_PATH").Value;
		// Normalization happens only when the cache holds the entry; otherwise SdkDirectory
		// becomes null.
		if (directory != null)
		{
			directory = PathComparer2.NormalizePath(directory);
		}
		SdkDirectory = directory;
	}

	protected override void ApplyDebugInfo(IDELevelProjectInfoForDebugging info, ProjectContext context, CMakeTargetItem target)
	{
		base.ApplyDebugInfo(info, context, target);
	}

	protected override void ApplyHeaderDiscovery(BuildModel.BuildTarget target, string defaultDirectory, ref CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode mode, ref string[] directories)
	{
		base.ApplyHeaderDiscovery(target, defaultDirectory, ref mode, ref directories);
		// Nothing is added when discovery is off or the SDK location is unknown.
		if (mode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None && SdkDirectory != null)
		{
			// The default directory is seeded first so it is kept once SDK directories are
			// appended. Example: null directories, default "D", SDK files X/a.c, X/b.c and Y/c.c
			// give ["D", "X", "Y"].
			if (DataExtensions.IsNullOrEmpty(directories) && !DataExtensions.IsNullOrEmpty(defaultDirectory))
			{
				directories = new string[] { defaultDirectory };
			}

			var sdkDirectories = target.Files
				.Where(f => IsInsideSdkDirectory(f))
				.Select(f => Path.GetDirectoryName(f.FullPath))
				.Distinct(StringComparer.InvariantCultureIgnoreCase)
				.ToArray();

			// Duplicates are removed ignoring case, both among SDK directories and against
			// existing entries.
			directories = directories.EnsureNotNull().Concat(sdkDirectories).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
		}
	}

	private bool IsInsideSdkDirectory(ProjectFile file)
	{
		// Any path error is swallowed, and the file is treated as outside the SDK.
		try
		{
			if (SdkDirectory != null && PathComparer2.IsWithinDirectory(file.FullPath, SdkDirectory))
				return true;
		}
		catch
		{
		}
		return false;
	}

	public override void AddPioFileTemplate(object context, List<AddNewProjectItemWindow.Item> items)
	{
		base.AddPioFileTemplate(context, items);
		var target = context as BuildModel.BuildTarget;
		if (target != null)
		{
			// The new file is named after the target with a .pio extension and holds a PIO
			// program, named after the target, that loops forever, plus an empty c-sdk block.
			items.Add(new AddNewProjectItemWindow.Item
			{
				Name = "Raspberry Pi PIO File",
				FileNameBase = Path.GetFileNameWithoutExtension(target.Data.name) + ".pio",
				Type = AddNewProjectItemWindow.ItemType.GenericFile,
				Tag = new FileTemplateContents
				{
					Text = ".program " + target.Data.name + "\r\nloop:\r\n\tjmp loop\r\n\r\n% c-sdk {\r\n //TODO: Add C/C++ code here that should be copied to the generated header file\r\n%}\r\n"
				}
			});
		}
	}

	protected override void ApplyBuildOverrides(IDELevelProjectInfoForBuilding info, ProjectContext context)
	{
		base.ApplyBuildOverrides(info, context);
		if (info.CMakeInfo != null)
		{
			// Every PIO header path tagged on a target becomes an extra dependency of the CMake
			// build.
			info.CMakeInfo.ExtraDependencies = PioDependencies.Select(d => d.FilePath).ToArray();
		}

		// The GDB override applies only to local GDB debugging, and only if an executable is
		// found; otherwise the base setting stays.
		if (m_ProjectSubsystemSettings?.DebugSettings?.DebugMethod is DebugMethodKinds.LocalGDB)
		{
			string gdb = FindGDBExecutable();
			if (gdb != null)
			{
				info.GDBExecutableOverride = gdb;
			}
		}
	}

	/// <summary>
	/// Re-enumerated on every access, so it reflects the current targets.
	/// </summary>
	public IEnumerable<PioHeaderInfo> PioDependencies => AllTargets.Select(t => t.Tag).OfType<PioHeaderInfo>();

	public override string FileFilter => base.FileFilter + "|PIO Files|*.pio";

	/// <summary>
	/// Reports the first failure instead of rethrowing, and then gives false.
	/// </summary>
	public bool ApplySdkPatches(params string[] patchIDs)
	{
		try
		{
			foreach (var patchID in patchIDs)
			{
				// A result whose ID is null is taken to mean no patch matched.
				var patch = PicoSDKRules.Instance.SDKPatches.FirstOrDefault(p => p.ID == patchID);
				if (patch.ID == null)
					throw new Exception("Could not find an SDK patch matching " + patchID);
				// Patch file paths are relative to SdkDirectory.
				var fileName = Path.Combine(SdkDirectory ?? throw new Exception("Unknown SDK directory"), patch.File);
				if (File.Exists(fileName) == false)
					throw new Exception("Missing " + fileName);
				bool applied = false;
				var lines = File.ReadAllLines(fileName).ToList();

				for (int i = 0; i < lines.Count; i++)
				{
					// Lines are matched on trimmed text against Line or, if given, AlternateLine.
					if (lines[i].Trim() != patch.Line.Trim() && (patch.AlternateLine == null || lines[i].Trim() != patch.AlternateLine?.Trim()))
						continue;
					var indent = StringUtilities.GetIndentation(lines[i]);
					// A non-negative KeyLine indexes LinesAfter; a negative one counts back from
					// the end of LinesBefore, so -1 with three LinesBefore selects index 2.
					var keyLine = patch.KeyLine >= 0 ? patch.LinesAfter?.TryGet(patch.KeyLine) : patch.LinesBefore?.TryGet(patch.LinesBefore.Length + patch.KeyLine);
					if (keyLine == null)
						throw new Exception("Invalid key line for " + patchID);

					// If the key line already appears anywhere in the file, it is left unchanged
					// but still counts as applied, so repeating a patch is harmless.
					if (!lines.Any(l => l.Trim() == keyLine.Trim()))
					{
						// LinesAfter goes in before LinesBefore so that index i still points at
						// the matched line. Inserted lines take the matched line's indentation.
						if (patch.LinesAfter != null)
							lines.InsertRange(i + 1, patch.LinesAfter.Select(l => indent + l));

						if (patch.LinesBefore != null)
							lines.InsertRange(i, patch.LinesBefore.Select(l => indent + l));

						File.WriteAllLines(fileName, lines.ToArray());
					}

					applied = true;
					// Only the first matching line is patched. Files written by earlier IDs stay
					// patched if a later ID fails.
					break;
				}

				if (!applied)
					throw new Exception("Could not apply the '" + patchID + "' patch");
			}
		}
		catch (Exception ex)
		{
			Notifier.ReportError(ex);
			return false;
		}
		return true;
	}

	protected override ITopSourceBarModel CreateTopBarModel(BuildModel model)
	{
		int headers = 0, placeholders = 0;
		foreach (var target in model.Targets)
		{
			if (target.Tag is PioPlaceholder)
				placeholders++;
			else if (target.Tag is PioHeaderInfo)
				headers++;
		}
		// Placeholders with no headers mean the SDK did not report PIO headers, so the patch
		// banner is shown instead of the usual bar.
		if (headers == 0 && placeholders > 0)
		{
			return new PioFixTopBarModel(this);
		}
		return base.CreateTopBarModel(model);
	}

	public bool? QueryCommandState(StartActionID command, CMakeTargetItem item)
	{
		// Only these two commands are claimed; null leaves every other command to the default
		// handling.
		if (command == StartActionID.ProgramNoDebug || command == StartActionID.ShowTerminal)
		{
			return true;
		}

		return null;
	}

	public void ExecuteCommand(StartActionID command, CMakeTargetItem item)
	{
		switch (command)
		{
			case StartActionID.ProgramNoDebug:
				FlashTarget();
				break;
			case StartActionID.ShowTerminal:
				ShowTerminal();
				break;
		}
	}

	void FlashTarget()
	{
		// Exceptions here reach the caller of ExecuteCommand. The UF2 image is expected beside the
		// executable with the same base name, so build/app.elf needs build/app.uf2.
		var program = ResultingGDBSettings?.ExecutableToStartFromIDE.FullPath ?? throw new Exception("No startup target defined");
		if (!File.Exists(program))
			throw new Exception(program + " does not exist. Please build the project first.");

		var uf2 = Path.ChangeExtension(program, ".uf2");
		if (!File.Exists(uf2))
			throw new Exception(uf2 + " does not exist. Please build the project first.");

		SdkServices.GUI.ShowModelBasedWindow<bool>(new FLASHProgrammingDialog.ModelImpl(uf2));
	}

	SmartTerminalToolWindow.ModelImpl ShowTerminal()
	{
		// Both subsystems must be configured before the terminal is opened.
		if (m_ProjectSubsystemSettings?.GetSubsystem<PicoSDKSubsystem>() == null)
			throw new Exception("Failed to locate PicoSDK project subsystem");
		if (m_ProjectSubsystemSettings?.GetSubsystemOfType<CMakeBuildSubsystem>(false) == null)
			throw new Exception("Failed to locate CMake build subsystem");

		var terminal = SdkServices.IDE.ToolWindows.Open(IDELevelToolWindows.TerminalWindow) as SmartTerminalToolWindow.ModelImpl ?? throw new Exception("Failed to open smart terminal");
		return terminal;
	}

	public override string[] GetCompilerRootPaths(ToolchainContext context)
	{
		// The toolchain root is taken as two levels above the C compiler, so C:\tc\bin\gcc.exe
		// gives C:\tc. A missing or invalid path falls back to the base result.
		string compiler = CMakeCache?.GetValue("CMAKE_C_COMPILER");
		try
		{
			if (!string.IsNullOrEmpty(compiler))
			{
				return new string[] { Path.GetFullPath(Path.GetDirectoryName(Path.GetDirectoryName(compiler))) };
			}
		}
		catch
		{
		}
		return base.GetCompilerRootPaths(context);
	}

	class PioFixTopBarModel : IAdvancedTopBarFixModel, ITopSourceBarModel, IDisposable
	{
		readonly PicoSdkProject Project;

		public PioFixTopBarModel(PicoSdkProject project)
		{
			Project = project;
			Controls = new ITopBarControl[] {
				new SimpleTopBarButton("Patch SDK", () => {
					// On failure, ApplySdkPatches has already reported the error, so the project
					// is not reloaded.
					if (!Project.ApplySdkPatches("pio.cmake"))
						return;
					Project.ReloadProject(false);
					Notifier.ShowInformation("The SDK has been patched successfully.");
				}),
				new SimpleTopBarButton("Read More", () => HelpTopics.Open(HelpTopics.Topic.PioFiles))
			};
		}

		public string Text => "This project contains PIO files. VisualGDB can show them in Solution Explorer if you patch the Pico SDK to report them.";

		public ITopBarControl[] Controls
		{
			get;
		}

		public event EventHandler PeriodicUpdate;

		public void Dispose()
		{
		}

		public void DoPeriodicUpdates()
		{
		}
	}
}
