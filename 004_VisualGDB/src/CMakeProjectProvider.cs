/*
 * Builds CMake build settings for a project, either from imported CMake settings or from the
 * toolchain, flags and a global cmake path. CreateBuildSettings is the main path. With an import,
 * it copies the stored debug or release values and may write a toolchain file. Otherwise it
 * derives settings from the configuration and may rewrite CMakeLists.txt in _root with standard
 * flags, source lists and test framework hooks. The nested configuration page asks for or detects
 * the cmake path and keeps it in a CMakeSettingsData object, which CreateBuildSettings reads back
 * as its global settings.
 */
using BSPEngine;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Linux_Packages;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;

class CMakeProjectProvider : IBuildConfiguration
{
	/// <summary>
	/// _root is the folder holding CMakeLists.txt and the toolchain file. A non-null _ninja
	/// replaces the toolchain's make command, and a non-empty one also selects the Ninja generator.
	/// </summary>
	string _root, _ninja;
	/// <summary>
	/// When set, _import sends CreateBuildSettings down the imported-settings branch, where
	/// _cmakeOnlySourceImport can suppress generating a toolchain file.
	/// </summary>
	CMakeProjectSettings _import;
	bool _cmakeOnlySourceImport;

	public CMakeProjectProvider(string root, CMakeProjectSettings import = null, string ninja = null, bool cmakeOnlySourceImport = false)
	{
		_root = root;
		_ninja = ninja;
		_cmakeOnlySourceImport = cmakeOnlySourceImport;
		_import = import;
	}

	public IToolchainValidator ConfigurationPage
	{
		get
		{
			return new CMakeConfigurationPage(null, false);
		}
	}

	/// <summary>
	/// Returns the first space-separated token starting with -std=, so "-O2 -std=c++17 -g" yields
	/// "-std=c++17". Null input, or no such token, gives null.
	/// </summary>
	static string GetCMakeStandardName(string compilerFlags)
	{
		if (compilerFlags == null)
			return null;
		
		foreach (var flag in compilerFlags.Split(' '))
			if (flag.StartsWith("-std="))
				return flag;

		return null;
	}

	private string GetMakefileType()
	{
		if (!string.IsNullOrEmpty(_ninja))
			return "Ninja";

		return null;
	}

	public BuildSubsystemSettingsBase CreateBuildSettings(IProjectEditContext ctx, IMakeConfiguration config, bool isDebug,
		ManagedToolchain toolchain, ToolFlags flags, CompilerSpecsProvider.ToolchainTestResult testResult, 
		ToolchainType toolchainType, GlobalFlagsSettings settings, IConfigurationContext configurationContext, TestFrameworkSettings testFramework, 
		RemoteHostSettings remoteHost)
	{
		if (_import != null)
		{
			// A null stored binary directory falls back to build/$(ConfigurationName), giving one
			// directory per configuration.
			string csettings = isDebug ? _import.DebugBuildSettings : _import.ReleaseBuildSettings;
			var ret = new CMakeBuildSubsystemSettings
			{
				ConfigurationType = isDebug ? _import.DebugConfigurationType : _import.ReleaseConfigurationType,
				BinaryDirectory = csettings ?? "build/$(ConfigurationName)",
				ToolchainID = toolchain.Key,
				MakeCommandTemplate = CreateMakeCommand(toolchain),
				MainCMakeTarget = _import.MainCMakeTarget,
				UpdateSourcesInCMakeFile = false,
				ExportCompileCommands = _import.ExportCompileCommands,
				RelativeSourceDirectory = _import.RelativeSourceDirectory,
				CMakeMakefileType = GetMakefileType(),
			};
			// Adding CMakeLists.txt to the project tree is best-effort: any exception is swallowed
			// and settings creation continues.
			try
			{
				if (ctx != null)
					ctx.RootFolder.AddFolder(CMakeFolderName, null).AddFileByFullPath(Path.Combine(_root, "CMakeLists.txt"), null);
			}
			catch { }

			// An explicit disable wins, then an existing toolchain file; a new file is generated
			// only when neither is set and this is not a CMake-only source import.
			if (_import.DisableToolchainFile)
				ret.DisableToolchainFile = true;
			else if (!string.IsNullOrEmpty(_import.ExistingToolchainFile))
				ret.ExistingToolchainFile = _import.ExistingToolchainFile;
			else if (!_cmakeOnlySourceImport)
				UpdateOrCreateToolchainFile(ctx, config, toolchain, toolchainType, (remoteHost == null ? default(TransportType) : remoteHost.Transport));
			
			// This runs after the toolchain file is written, so that file still reflects toolchain
			// while the settings point at the override.
			if (_import.ToolchainOverride != null)
				ret.ToolchainID = _import.ToolchainOverride.Key;

			ret.LoadCMakePresets = _import.LoadCMakePresets;
			ret.MakeCommandTemplate.Environment = ModifiedEnvirionment.Merge(ret.MakeCommandTemplate.Environment, _import.MakeCommandTemplateEnvironment, true);
			// The CMake command shares the merged environment, so the configure and build steps
			// see the same variables.
			ret.CMakeCommand = new CommandLineAction { Command = _import.CMakeExecutable ?? "$(ToolchainCMake)", 
				Arguments = _import.CMakeExtraArguments, Environment = ret.MakeCommandTemplate.Environment, RemoteHost = RemoteHostSettings.BuildMachineShortcut };
			return ret;
		}
		// Without an import, the global settings supply the cmake path; a null or empty
		// UserCMakePath falls back to $(ToolchainCMake).
		CMakeSettingsData g = settings as CMakeSettingsData;

		string exe = string.IsNullOrEmpty(g?.UserCMakePath) ? "$(ToolchainCMake)" : g.UserCMakePath;

		if (config != null)
			UpdateOrCreateToolchainFile(ctx, config, toolchain, toolchainType, (remoteHost == null ? default(TransportType) : remoteHost.Transport));

		// A configuration named "Debug Build" gives BinaryDirectory "Debug_Build"; with no
		// configuration, CMakeProject.DefaultBuildDirectory is used.
		var r = new CMakeBuildSubsystemSettings { ConfigurationType = isDebug ? CMakeBuildSubsystemSettings.CMakeBuildType.Debug : CMakeBuildSubsystemSettings.CMakeBuildType.Release, 
			BinaryDirectory = config?.Name?.Replace(' ', '_') ?? CMakeProject.DefaultBuildDirectory, 
			ToolchainID = toolchain.Key,  MakeCommandTemplate = CreateMakeCommand(toolchain), CMakeMakefileType = GetMakefileType() };

		r.CMakeCommand = new CommandLineAction { Command = exe, Environment = r.MakeCommandTemplate.Environment, RemoteHost = RemoteHostSettings.BuildMachineShortcut };

		string cflags = GetCMakeStandardName(flags?.CFLAGS), cxxflags = GetCMakeStandardName(flags?.CXXFLAGS);

		string cmakePath = Path.Combine(_root, "CMakeLists.txt");
		var writer = ctx as CMakeProjectWriter;
		// CMakeLists.txt is read and saved again only when there is something to change: standard
		// flags, a test framework or a project writer. Any failure is rethrown with the file path
		// added.
		if (cflags != null || cxxflags != null || testFramework?.Configuration != null || writer != null)
			try
			{
				var file = new CMakeScriptReader(cmakePath, null);
				// Standard flags go into the DEBUG or RELEASE override matching isDebug, and only
				// when a configuration is given.
				if (config != null)
				{
					string cfg = isDebug ? "DEBUG" : "RELEASE";
					file.ApplyOverrides(null, cfg, new CMakeScriptReader.ConfigFlags { CFLAGS = cflags, CXXFLAGS = cxxflags }, null, null);
				}

				if (writer != null)
				{
					var mainTarget = file.FindTarget(null);
					if (mainTarget != null)
					{
						// Only source files and .ui files from the writer become the main target's
						// source list; the .ui extension check ignores case.
						var sources = writer.Files.Select(f => f.ExpandedFullPath).Where(f => CMakeProjectModel.IsSourceFile(f) || Path.GetExtension(f).ToLower() == ".ui").ToList();
						
						file.UpdateSourceFiles(mainTarget, sources);
						file.WriteTargetSettings(mainTarget, cflags, cxxflags);
					}
				}
				if (testFramework?.Configuration != null)
				{
					// With a writer the default flags are disabled; otherwise test framework paths
					// are rewritten per remote host through GetModifiedTestFWSources.
					if (writer != null)
						file.DisableDefaultFlags();
					else
						file.SetPathRewriter(testFramework, (x, y, z) => GetModifiedTestFWSources(x, y, z, remoteHost));
				}

				file.Save(true);
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to update " + cmakePath + ": " + ex.Message, ex);
			}

		return r;
	}

	/// <summary>
	/// On a valid remote host, the package directory, SYS:TESTFW_BASE plus '/' plus the framework
	/// ID, is replaced by TestFramework. For example, base /opt/fw and ID x turn /opt/fw/x/src/a.c
	/// into TestFramework/src/a.c. A missing SYS:TESTFW_BASE key throws; without a valid host,
	/// paths are returned unchanged.
	/// </summary>
	private static IEnumerable<string> GetModifiedTestFWSources(IEnumerable<string> files, Dictionary<string, string> env, TestFrameworkSettings testFramework, RemoteHostSettings remoteHost)
	{
		if (RemoteHostSettings.IsValid(remoteHost))
		{
			string packagesDir = env["SYS:TESTFW_BASE"] + '/' + testFramework.Definition.ID;
			files = files.Select(f => f.Replace(packagesDir, "TestFramework"));
		}
		return files;
	}

	/// <summary>
	/// Ninja runs in $(BuildDir) on the build machine with empty arguments; otherwise the toolchain
	/// generates its own make command.
	/// </summary>
	public CommandLineAction CreateMakeCommand(ManagedToolchain toolchain)
	{
		if (_ninja != null)
			return new CommandLineAction { Command = _ninja, WorkingDirectory = "$(BuildDir)",  Arguments = "", RemoteHost = RemoteHostSettings.BuildMachineShortcut};
		return toolchain.ComputedToolchain.GenerateMakeCommand("");
	}

	private void UpdateOrCreateToolchainFile(IProjectEditContext ctx, IMakeConfiguration config, ManagedToolchain	 
		toolchain, ToolchainType toolchainType, TransportType xfer)
	{
		// A null computed toolchain, or the default toolchain, writes nothing; only a non-default
		// toolchain gets a file, named after the configuration.
		if (toolchain.ComputedToolchain?.IsDefaultToolchain() == false)
		{
			var path = Path.Combine(_root, CMakeConfigurationFactory.GetToolchainFileName(config?.Name, false));

			CMakeConfigurationFactory.WriteCMakeToolchainFile(path, toolchain, toolchainType, xfer, null, false, null);
			try { if (ctx != null) ctx.RootFolder.AddFolder(CMakeFolderName, null).AddFileByFullPath(path, null); } catch { }
		}
	}
	
	public static string CMakeFolderName = "CMake files";

	public class CMakeProjectType : IProjectTypeDefinition2
	{
		public IToolchainValidator ConfigurationPage => new CMakeConfigurationPage(null, false);

		/// <summary>
		/// Forwards to the factory with the default generator kind, passing the file name of path
		/// without its extension.
		/// </summary>
		public IBuildConfiguration CreateProject(IProjectEditContext context, string name, string path, ProjectTargetType targetType)
		{
			return CMakeConfigurationFactory.CreateProject(context, name, Path.GetFileNameWithoutExtension(path), targetType, null, null, CMakeConfigurationFactory.CMakeGeneratorKind.Default);
		}

		public override string ToString() { return "CMake"; }
	}

	/// <summary>
	/// Wizard step that keeps the cmake path in _global; CreateDefinition hands out that same
	/// object as the global settings.
	/// </summary>
	public class CMakeConfigurationPage : IToolchainValidator, IClassifyingConfigurationWizardStep
	{
		CMakeSettingsData _global = new CMakeSettingsData();
		readonly bool _cmakeOnlySourceImport;
		public CMakeConfigurationPage(string path = null, bool cmakeOnlySourceImport = false)
		{
			if (path != null)
				_global.UserCMakePath = path;
			_cmakeOnlySourceImport = cmakeOnlySourceImport;
		}

		/// <summary>
		/// Cancelling the dialog returns false and keeps the previous path; OK stores the chosen
		/// path.
		/// </summary>
		public bool IsValid(CommandRunner2 debugRunner, CommandRunner2 releaseRunner, ToolchainDefinition toolchain)
		{
			using (var dlg = new CMakeSettingsDialog(debugRunner?.HostSettings) { CMakePath = _global.UserCMakePath })
			{
				if (dlg.ShowSettingsDialog() != DialogResult.OK)
					return false;
				_global.UserCMakePath = dlg.CMakePath;
			}
			return true;
		}

		public string Identifier => "Click here to configure CMake settings";
		public GlobalFlagsSettings CreateDefinition() => _global;

		public ToolFlags ResolveCMakePath(CommandRunner2 debugRunner, CommandRunner2 releaseRunner, 
			ToolchainInfo toolchainInfo, ToolFlags flags, IGuiThreadInvoker invoker)
		{
			// On a local debug host, the CMake packages are checked through the package manager
			// before any path lookup.
			if (debugRunner != null && debugRunner.IsLocal)
			{
				var extra = new[]
				{
					GdbSettings.CMakePackage,
					new TestableLinuxPackage { UserFriendlyName = "CMake", DefaultPackageName = "cmake", BinaryToCheck = "cmake" },
				};
				new LinuxPackageManager(debugRunner.HostSettings, AppHost.ActionRunner.Connections).ValidateLinuxPackages(extra, invoker);
			}

			// Resolution order: an explicit user path; on a local host, cmake on PATH, then a
			// guess from CMAKE_ROOT; on a Linux subsystem host, a browse dialog.
			string source = null;
			if (!string.IsNullOrEmpty(_global.UserCMakePath))
				source = _global.UserCMakePath;
			else if (debugRunner != null && debugRunner.IsLocal)
			{
				// If plain cmake runs, source stays null and no path is stored. An exception is
				// thrown only when both cmake and the guess fail.
				if (!debugRunner.RunCommand("cmake", "--version", null, null, -1, CommandFlags.None, null).Success)
				{
					var root = debugRunner.RunCommand("echo", "${CMAKE_ROOT}", null, null, -1, CommandFlags.None, null).OnlyMeaningfullStdOutLine;
					if (!string.IsNullOrEmpty(root))
					{
						// For example, CMAKE_ROOT /opt/cmake/share/cmake gives
						// /opt/cmake/bin/cmake.
						var guess = root + "/../../bin/cmake";

						if (debugRunner.RunCommand(guess, "--version", null, null, -1, CommandFlags.None, null).Success)
							source = _global.UserCMakePath = guess;
					}

					if (string.IsNullOrEmpty(source))
						throw new Exception("Cannot detect CMake location. Please specify it via CMake settings.");
				}
			}
			else if (toolchainInfo != null && toolchainInfo.Host == PathMode2.LinuxSubsystem)
			{
				// The browsed path goes only into source, while the stored path becomes the
				// $(DRAVIDOR_CMAKE_PATH) variable.
				source = invoker.InvokeGUIAction(new ResultCallback2<string>(BrowseForCMake));
				_global.UserCMakePath = "$(DRAVIDOR_CMAKE_PATH)";
			}			
			// The flags come back unchanged; the only lasting effect is on _global.UserCMakePath.
			return flags;
		}

		private string BrowseForCMake()
		{
			// CMake-only source imports use the Dedicated locator flag.
			return CcacheOptions.GetCMakePath(_cmakeOnlySourceImport ? CcacheOptions.CMakeLocatorFlag.Dedicated : CcacheOptions.CMakeLocatorFlag.None, CcacheOptions.LocateMode.Browse);
		}
	}

	public class CMakeSettingsData : GlobalFlagsSettings
	{
		public string UserCMakePath;

		/// <summary>
		/// Appends CMakeLists.txt and *.cmake to the default source transfer masks, so CMake
		/// scripts are included in source transfers.
		/// </summary>
		public string FileTransferMasks => AppHost.ActionRunner.Settings.Common.Files.SourceTransferDefaultFileMasks + ";CMakeLists.txt;*.cmake";
	}
}
