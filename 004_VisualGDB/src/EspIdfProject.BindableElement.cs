/*
 * Adapts a CMake project model to ESP-IDF. After CMake configures, it reads
 * project_description.json, flasher_args.json and the sdkconfig from the build folder. It sorts
 * the CMake targets into a main component, user components, dependencies inside IDF_PATH, test
 * components and SPIFFS image targets, and keeps the result in IdfProject. Build and debug setup
 * then read that state to pass port and baud variables, the sdkconfig path, testable components
 * and a GDB path. The IDF_PATH saved at configure time is compared on the next consistency check,
 * and a change deletes the build folder.
 */
using BSPEngine;

using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Text;

using MeldeTia.Tools;

using Dravidor.GUI.Portable.Services;

using ZalmeZa.Building;

using ZalmeZa.Commands;

using ZalmeZa.Documents;

using VisualGDB.Backend.Subsystems;

using VisualGDB.Backend.Subsystems.Build.CMake;

using VisualGDB.CMakeClient;

partial class EspIdfProject : BindableElement, IProjectEspIdf
{
	/// <summary>
	/// Keeps the per-user ESP-IDF settings in v; later code reads port, baud, the main component
	/// name and the enabled unit tests from them.
	/// </summary>
	public EspIdfProject(ProjectSettings model, VisualGDB.VisualGDBProjectSettings2 project, CMakeBuildSubsystemSettings.ESPIDFSettings localSettings)
		: base(model, project) => (v, h4, g4) = (localSettings, new ComponentList(), true);

	protected override ProjectFactory CreateProjectFactory() => new IdfSubsystemBase(this);

	protected override BuildTarget2[] GetBuildTargets()
	{
		var res = base.GetBuildTargets().ToList();
		// With the feature flag on, each target with no registered component gets a
		// ComponentTarget inserted before it. The extra i++ steps past the original, which the
		// insert shifted one slot, so [A] becomes [ComponentTarget(A), A] and A is not visited
		// again.
		if (FeatureFlags.a(FeatureFlags.b.k, false))
		{
			for (int i = 0; i < res.Count; i++)
			{
				if (ComponentRegistry.k(res[i].b_2) == null)
				{
					res.Insert(i, new ComponentTarget(this, res[i].b_2));
					i++;
				}
			}
		}
		return res.ToArray();
	}

	static ESPIDFProjectDescription GetProjectDescription(string binaryDir)
	{
		var path = Path.Combine(binaryDir, "project_description.json");
		// Throws when the file is missing; ConstructState catches this and logs it, leaving the
		// description unset.
		if (!File.Exists(path)) throw new Exception(path + " doesn't exist.");
		return (ESPIDFProjectDescription)py4.a(typeof(ESPIDFProjectDescription), w51.b(File.ReadAllText(path)), false);
	}

	protected override void CheckProjectConsistency(CMakeBuildConfig model, IOutputLog logger)
	{
		base.CheckProjectConsistency(model, logger);
		try
		{
			// The cache file sits in the build folder and holds the full IDF_PATH that
			// SaveCachedProjectInfo wrote at the last configure.
			var cacheFile = Path.Combine(model.g, k);
			var idfPath = model.d?.FirstOrDefault(kv => kv.b == "IDF_PATH").a;
			if (idfPath != null)
				idfPath = Path.GetFullPath(idfPath);
			if (idfPath != null && File.Exists(cacheFile))
			{
				var savedPath = File.ReadAllText(cacheFile).Trim();
				// The paths are compared case-insensitively. A build folder path of 5 characters
				// or fewer is never deleted, even when the saved path differs.
				if (StringComparer.InvariantCultureIgnoreCase.Compare(idfPath, savedPath) != 0 && model.g.Length > 5)
				{
					logger?.e_2($"ESP-IDF path changed from {savedPath} to {idfPath}. Deleting {model.g}...", false, null);
					ProjectBuildBase.m(Path.GetFullPath(model.g), 5);
				}
			}
		}
		catch (Exception ex)
		{
			// Any failure is only logged, so a broken cache file never stops the consistency check
			// of the base class.
			AppLogging.b.c(ex, "Failed to check the ESP-IDF project parameters consistency");
		}
	}

	protected override void AddEmbeddedDebugVariables(IDELevelProjectInfoForDebugging debuggingInfo, ComponentTargetBase component, BuildTargetModel target)
	{
		base.AddEmbeddedDebugVariables(debuggingInfo, component, target);
		try
		{
			// Both lookups throw into the catch below when IdfProject is not built yet, which
			// leaves the debug variables unset.
			var buildDir = IdfProject?.j ?? throw new Exception("Unable to determine CMake build directory");
			var flasherArgs = (IdfProject ?? throw new Exception("Unknown flasher args")).g;
			debuggingInfo.AdditionalEmbeddedVariables = m51.o(flasherArgs, cxj, buildDir);
		}
		catch (Exception ex)
		{
			AppLogging.b.c(ex, "Failed to query ESP-IDF-specific CMake info");
		}
	}

	public sm5 ProjectModel => cxj?.d1;

	protected override void ConfigureBuildInfo(IDELevelProjectInfoForBuilding info, ComponentTargetBase component)
	{
		base.ConfigureBuildInfo(info, component);
		if (info.CMakeInfo != null)
		{
			info.CMakeInfo.ShowMemoryUsageOutput = true;
			// Port and baud pass through cxj.j3 when it is available, else they are used raw.
			// Records with empty values are dropped, so an unset setting adds no variable.
			info.CMakeInfo.ExtraBuildEnvironment =
				new ModifiedEnvirionment
				{
					Records = new ModifiedEnvirionment.Record[]
					{
						new("ESPPORT", cxj?.j3.a_2_2_2_2_2(v.COMPort) ?? v.COMPort),
						new("ESPBAUD", cxj?.j3.a_2_2_2_2_2(v.BaudRate) ?? v.BaudRate)
					}
					.Where(r => !string.IsNullOrEmpty(r.Value))
					.ToList()
				};
			var extension = new CMakeSpecificIDEInfo.ESPIDFExtension
			{
				SDKConfigFile = IdfProject?.i,
				ProjectDescription = IdfProject?.e,
			};
			info.CMakeInfo.Extension = extension;
			if (IsUnitTestMode)
			{
				info.CMakeInfo.HasUnitTests = true;
				// Only components marked in ConstructState as having a test subfolder are offered.
				// Those with no path return null from RegisterTestableComponent and are filtered
				// out.
				extension.TestableComponents = IdfProject?.f?.Where(c => (c.d as ComponentInfo)?.d == ComponentInfo.f.a)
					.Select(RegisterTestableComponent)
					.WhereNotNullArray();
			}
		}
		if (cxj?.d1?.i is pq2 locator)
		{
			var state = IdfProject;
			if (state != null)
			{
				// The GDB name is the toolchain prefix plus "gdb.exe", so a prefix of
				// "xtensa-esp32-elf-" gives "xtensa-esp32-elf-gdb.exe". The folders come from the
				// locator for the IDF path. The first one that holds the file wins, and if none
				// does, no override is set.
				var efPath = state.e?.monitor_toolprefix + "gdb.exe";
				var locations = locator.n(state.n);
				AppLogging.b.m($"Trying to locate {efPath} for debugging {((ExtensionFilter)this).z}...");
				foreach (var dir in locations.a)
				{
					var exe = Path.Combine(dir, efPath);
					if (File.Exists(exe))
					{
						AppLogging.b.m($"GDB found in {exe}!");
						info.GDBExecutableOverride = exe;
						return;
					}
				}
			}
		}
	}

	CMakeSpecificIDEInfo.ESPIDFExtension.TestableComponentInfo RegisterTestableComponent(CMakeTargetModel.CMakeTarget c)
	{
		// TestPath is the component folder joined with the test subfolder name d, the same name
		// ConstructState checks to mark test-bearing components.
		var cpath = c?.t;
		if (cpath == null) return null;
		return new CMakeSpecificIDEInfo.ESPIDFExtension.TestableComponentInfo
		{
			ComponentName = Path.GetFileName(cpath),
			TestPath = Path.GetFullPath(Path.Combine(cpath, d)),
		};
	}

	protected override void SaveCachedProjectInfo(ProjectContext context, CMakeBuildConfig model, s41 cacheKind)
	{
		base.SaveCachedProjectInfo(context, model, cacheKind);
		try
		{
			// The IDF_PATH is recorded only for this cache kind, and only when both the path and
			// the build folder are known.
			if (cacheKind == s41.e)
			{
				var idfPath = model.d?.FirstOrDefault(kv => kv.b == "IDF_PATH").a;
				if (idfPath != null && model.g != null && cacheKind == s41.e)
				{
					File.WriteAllText(Path.Combine(model.g, k), Path.GetFullPath(idfPath));
				}
			}
		}
		catch (Exception ex)
		{
			AppLogging.b.c(ex, "failed to save cached ESP-IDF CMake project info");
		}
	}

	public IdfProjectInfo IdfProject
	{
		get => g1;
		private set => g1 = value;
	}

	/// <summary>
	/// Lazily attaches a ComponentInfo to the target's d slot, so repeated calls for the same
	/// target share one object.
	/// </summary>
	private static ComponentInfo Get(CMakeTargetModel.CMakeTarget c)
	{
		if (c.d is ComponentInfo e) return e;
		var info = new ComponentInfo();
		c.d = info;
		return info;
	}

	protected override BuildTargetModel BuildProjectModel(CMakeTargetModel endpointInfo, bool buildingMainProject, l93 resolver, CMakeBuildConfig model)
	{
		try
		{
			// The state is assigned to IdfProject first, so the unit-test check below sees it. An
			// existing k81 is reused when it accepts the new state; otherwise a new one is built,
			// so q_2 is a k81 by the cast.
			var state = IdfProject = ConstructState(endpointInfo, resolver, model, v);
			RegisterPartitionTables(state);
			if ((q_2 as k81)?.c_8_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2_2(state) != true)
				q_2 = new k81(this, state);
			try
			{
				// The prerequisite check runs only in unit test mode and only until the user
				// suppresses it through the out flag. Its errors are shown as a notice and do not
				// stop the model build.
				if (IsUnitTestMode && IdfProject != null && ((ExtensionFilter)this).g1.d && !v.SuppressTestPrerequisiteChecks)
					ug.g(this, out v.SuppressTestPrerequisiteChecks);
			}
			catch (Exception prerequisiteDialogException)
			{
				DebugNotice.x(prerequisiteDialogException);
			}
			(q_2 as k81)?.c(buildingMainProject);
			return (k81)q_2;
		}
		catch (Exception ex)
		{
			AppLogging.b.c(ex, "Failed to build ESP-IDF-specific CMake target model");
			// Any failure, including a missing primary executable in ConstructState, falls back to
			// the plain CMake target model.
			return base.BuildProjectModel(endpointInfo, buildingMainProject, resolver, model);
		}
	}

	void RegisterPartitionTables(IdfProjectInfo state)
	{
		// For each SPIFFS pair that has a build target, the target's "spiffs.source" property is
		// resolved against that component's folder to make an image builder. A pair that fails is
		// skipped silently.
		foreach (var pair in state.l.Values)
		{
			try
			{
				if (pair.c != null)
				{
					var src = se4.g(IdfSubsystem.v1(pair.c).l("spiffs.source", true));
					if (src != null)
					{
						var img = GetComponentPath(pair.c, null, false);
						pair.b = new ImageBuilder<BindableElement, CMakeImageIndex, CMakeTargetModel.CMakeTarget>.i1(new PathResolver(img, p85.b).b(src), (BrowseSource[])null, pair) { p = CMakeImageIndex.File_Generic };
					}
				}
			}
			catch
			{
				//NOP
			}
		}
		try
		{
			// All image builders created above are handed to the aliaser in one call; pairs with
			// no builder are left out.
			var aliaser = new ae1(cxi, cxj);
			aliaser.d<BindableElement, CMakeImageIndex, CMakeTargetModel.CMakeTarget>(state.l.Values.Select(kv => kv.b).WhereNotNullArray());
		}
		catch
		{
			//NOP
		}
	}

	internal static ESPIDFFlasherArgs LoadFlasherArgs(string binaryDir)
	{
		var path = Path.Combine(binaryDir, "flasher_args.json");
		// Same pattern as GetProjectDescription: a missing file throws, and ConstructState logs it
		// and leaves the flasher args unset.
		if (!File.Exists(path)) throw new Exception("Missing " + path);
		return (ESPIDFFlasherArgs)py4.a(typeof(ESPIDFFlasherArgs), w51.b(File.ReadAllText(path)), false);
	}

	private static IdfProjectInfo ConstructState(CMakeTargetModel endpointInfo, l93 progressCallback, CMakeBuildConfig model, CMakeBuildSubsystemSettings.ESPIDFSettings localSettings)
	{
		var idfPath = model.d?.FirstOrDefault(kv => kv.b == "IDF_PATH").a;
		if (idfPath != null)
			idfPath = Path.GetFullPath(idfPath);
		// Starts the state with the build folder, the folder that relative sdkconfig paths resolve
		// against, and the full IDF_PATH, which may be null.
		var state = new IdfProjectInfo
		{
			j = model.g,
			b = model.l,
			n = idfPath,
		};
		ESPIDFProjectDescription project;
		string configFile;
		try
		{
			project = GetProjectDescription(model.g);
			configFile = project.config_file;
			// A relative config_file such as "sdkconfig" is joined with model.l before being made
			// absolute.
			if (!Path.IsPathRooted(configFile))
				configFile = Path.Combine(model.l, configFile);
			state.i = Path.GetFullPath(configFile);
			state.e = project;
		}
		catch (Exception ex)
		{
			AppLogging.b.c(ex, "failed to parse additional ESP-IDF project structures");
		}
		try
		{
			if (state.i != null && File.Exists(state.i))
			{
				// The sdkconfig is loaded through a CMake loader with IDF_CMAKE set to "1". A
				// parse failure only leaves state.k unset.
				var loader = new CMakeProjectLoader(new ad3.t[0], nf2.a, state.i, (dr5)null, null, null);
				loader.x("IDF_CMAKE", "1");
				state.k = loader;
			}
		}
		catch (Exception ex)
		{
			AppLogging.b.c(ex, "failed to parse " + state.i);
		}
		// The first EXECUTABLE target is the primary one. If there is none, the exception escapes
		// to BuildProjectModel's fallback.
		state.a = endpointInfo.b.FirstOrDefault(t => t.b1.type == "EXECUTABLE")
			?? throw new Exception("Failed to locate the primary target of the ESP-IDF project");
		// Only a j62 callback supplies state.d.b; any other callback clears it.
		if (progressCallback is j62 espt)
		{
			state.d.b = espt.b;
		}
		else state.d.b = null;
		var targetsByPath = new Dictionary<string, CMakeTargetModel.CMakeTarget>(StringComparer.InvariantCultureIgnoreCase);

		//We need to re-scan components first so we can assign them to tests before the rest of the targets.
		foreach (var eet in endpointInfo.b)
		{
			// First pass: it indexes static libraries by full folder, case-insensitively, for the
			// test lookup below. A library with a d subfolder is marked test-bearing, and it is
			// also flagged when its folder name is in the callback's list.
			try
			{
				if (eet.t != null && eet.b1.type == "STATIC_LIBRARY")
				{
					var folder = Path.GetFullPath(eet.t);
					targetsByPath[folder] = eet;

					if (Directory.Exists(Path.Combine(folder, d)))
					{
						Get(eet).d = ComponentInfo.f.a;
						if ((progressCallback as j62)?.a?.Contains(Path.GetFileName(folder)) ?? false)
						{
							Get(eet).a = true;
						}
					}
				}
			}
			catch
			{
			}
			try
			{
				// Group 1 of either regex is the image name, so the build and program targets with
				// the same name land in the same pair, as c and a respectively.
				if (eet.b1.type == "UTILITY" && eet.h1?.c?.c.n == "spiffs_target")
				{
					var m = ToolchainRegistry.o1.w.w.b_2.SPIFFSBuildTarget.Match(eet.b1.name);
					if (m.Success)
						state.l.GetOrInsertNew(m.Groups[1].Value).c = eet;
					else if ((m = ToolchainRegistry.o1.w.w.b_2.SPIFFSProgramTarget.Match(eet.b1.name)).Success)
						state.l.GetOrInsertNew(m.Groups[1].Value).a = eet;
				}
			}
			catch
			{
			}
		}

		try
		{
			state.g = LoadFlasherArgs(model.g);
		}
		catch (Exception ex)
		{
			AppLogging.b.c(ex, "failed to parse flasher args");
		}

		// Second pass: it classifies every target except the primary executable. Non-libraries go
		// to state.o.
		foreach (var t in endpointInfo.b)
		{
			if (t != state.a)
			{
				if (t.b1.type == "STATIC_LIBRARY")
				{
					CMakeTargetModel.CMakeTarget testComponent = null;
					bool isImplicitDependency;
					try
					{
						var path = t.t;
						if (path != null)
							path = Path.GetFullPath(path);
						// A library whose own folder is named d is a test component; its parent
						// folder finds the owning component in the index built above.
						if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(path), d) == 0)
							targetsByPath.TryGetValue(Path.GetDirectoryName(path), out testComponent);

						// The target counts as inside IDF_PATH only on a folder boundary. With
						// IDF_PATH C:\esp\idf, the path C:\esp\idf\components\log matches, but
						// C:\esp\idf-x\lib fails because the next character is '-'. A null path or
						// IDF_PATH throws, which lands in the catch and counts as not inside.
						isImplicitDependency = path.StartsWith(idfPath, StringComparison.InvariantCultureIgnoreCase)
							&& (path.Length == idfPath.Length || idfPath.EndsWith(Path.DirectorySeparatorChar.ToString()) || path[idfPath.Length] == Path.DirectorySeparatorChar);
					}
					catch (Exception ex)
					{
						AppLogging.b.c(ex, "failed to determine target type for " + t.FullPath);
						isImplicitDependency = false;
					}
					if (isImplicitDependency) Get(t).c = true;
					// A test component is linked both ways with its owner and goes into no other
					// list, even when it lies inside IDF_PATH.
					if (testComponent != null)
					{
						Get(testComponent).b(t, false);
						Get(t).b(testComponent, true);
						continue;
					}
					else if (isImplicitDependency)
					{
						state.m.a(t);
						continue;
					}
					else if (state.h == null && IsMainComponentTarget(t.b1, localSettings))
					{
						state.h = t;
					}
					else
					{
						state.d.a(t);
					}
				}
				else
				{
					state.o.a(t);
				}
			}
		}
		// With no match by name, the first user component is promoted to main and removed from the
		// list. With no user components at all, building the state fails.
		if (state.h == null)
		{
			if (state.d.c.Count > 0)
			{
				state.h = state.d.c[0];
				state.d.c.RemoveAt(0);
			}
			else
				throw new Exception("Could not find any components outside the ESP-IDF folder");
		}
		return state;
	}

	public void AccessPartition(rr4 cmd, uint offset, uint size)
	{
		var cmake = cxj?.y3<r53>(false) ?? throw new Exception("Failed to locate CMake build subsystem");
		var config = cmake.m(cxj, qw3.a);
		// esptool.py is taken from the IDF_PATH in the current CMake configuration. Python comes
		// from that configuration, else from a lookup for the IDF checkout.
		var path = Path.Combine(config.d.FirstOrDefault(kv => kv.b == "IDF_PATH").a ?? throw new Exception("Unknown ESP-IDF location"), "components\\esptool_py\\esptool\\esptool.py");
		if (!File.Exists(path)) throw new Exception("Missing " + path);
		var py = config.b ?? ps3.l.i(new la4.afi(v.IDFCheckout)) ?? throw new Exception("Missing Python");
		string filename;
		// This command reads the range into a chosen file; every other command writes a file into
		// flash. Cancelling the dialog returns without running anything.
		if (cmd == rr4.d2)
		{
			filename = ToolchainRegistry.y.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Save, "Save Partition Contents", "Binary Files|*.bin"));
			if (filename == null) return;
			// Offset and size are written in hex, so offset 36864 and size 24576 give "read_flash
			// 0x9000 0x6000". The tool runs in the file's folder and is given only the file name.
			r61.b(py.r($@"""{path}"" {commonFlashArgs} read_flash 0x{offset:x} 0x{size:x} ""{Path.GetFileName(filename)}""", Path.GetDirectoryName(filename), null), "Reading memory", "Failed to read FLASH memory", null);
			DebugNotice.d("Partition contents saved to " + filename);
			return;
		}
		filename = ToolchainRegistry.y.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, "Program Partition from File", "Binary Files|*.bin"));
		if (filename == null) return;
		// As on the read path, the tool is run with a progress and failure report, so the notice
		// below is shown only when it succeeds.
		r61.b(py.r($@"""{path}"" {commonFlashArgs} write_flash 0x{offset:x} ""{Path.GetFileName(filename)}""", Path.GetDirectoryName(filename), null), "Programming memory", "Failed to program FLASH memory", null);
		DebugNotice.d("Partition contents programmed from " + filename);
	}

	/// <summary>
	/// Each set value adds a flag with a leading space. If the transform returns them unchanged,
	/// port COM3 and baud 115200 give ` --port "COM3" --baud "115200"`. With both unset the result
	/// is empty.
	/// </summary>
	private string commonFlashArgs
	{
		get
		{
			var sb = new StringBuilder();
			if (!v.COMPort.IsNullOrEmpty())
				sb.Append(" --port \"" + cxj.j3.a_2_2_2_2_2(v.COMPort) + "\"");
			if (!v.BaudRate.IsNullOrEmpty())
				sb.Append(" --baud \"" + cxj.j3.a_2_2_2_2_2(v.BaudRate) + "\"");
			return sb.ToString();
		}
	}

	private static bool IsMainComponentTarget(Dravidor.ProjectSystems.CMake.Session.CMakeFileAPIModel.TargetBase target, CMakeBuildSubsystemSettings.ESPIDFSettings localSettings)
	{
		// A configured name is matched only against target.name; the default names and libmain.a
		// apply only when no name is set.
		if (!string.IsNullOrEmpty(localSettings.MainComponentName))
			return target.name == localSettings.MainComponentName;
		return target.name == "main" || target.name == "idf_component_main" || target.nameOnDisk == "libmain.a";
	}

	public void SetMainComponent(string newName)
	{
		v.MainComponentName = newName;
		r2();
		v1(BindableElement.j4.d, 0);
	}

	public string ToGdbSourcePath(string localPath) => cxj.g3.LocalSourcePathToGDBSourcePath(localPath, cxj.j3, false);

	/// <summary>
	/// Flash and erase are allowed only with no specific target. The terminal action needs terminal
	/// settings and the feature flag. Unknown commands return false, never null.
	/// </summary>
	public bool? CanExecuteCommand(ChipAction command, BuildTargetModel target)
	{
		switch (command)
		{
			case ChipAction.p1:
			case ChipAction.j:
				return target == null;
			case ChipAction.e1:
				return true;
			case ChipAction.l1:
				return true;
			case ChipAction.p:
			case ChipAction.a:
				return true;
			case ChipAction.l:
				return cxh.DeviceTerminalSettings != null && FeatureFlags.a(FeatureFlags.b.k, false);
			default:
				return false;
		}
	}

	/// <summary>
	/// Flash, monitor and erase all prepend the port and baud flags. The l1 command opens
	/// CMakeLists.txt of the given target, or of the main component when no target is given.
	/// </summary>
	public void ExecuteCommand(ChipAction command, BuildTargetModel target)
	{
		switch (command)
		{
			case ChipAction.e1:
				OpenIdfTerminal().GoToFolder(new DocumentPath(cxj.j2, null, null));
				break;
			case ChipAction.p:
				OpenIdfTerminal("menuconfig");
				break;
			case ChipAction.a:
				OpenIdfTerminal(commonFlashArgs + " monitor");
				break;
			case ChipAction.p1:
				OpenIdfTerminal(commonFlashArgs + " flash");
				break;
			case ChipAction.j:
				OpenIdfTerminal(commonFlashArgs + " erase-flash");
				break;
			case ChipAction.l1:
				b_2.d_2(c_6($"{(target?.b1 ?? IdfProject?.h)?.t}/CMakeLists.txt").b(), false);
				break;
			case ChipAction.l:
				a_8();
				break;
		}
	}

	/// <summary>
	/// Resolves the build folder through the ESP-IDF subsystem, then opens the smart terminal. An
	/// idf.py command runs only when extraparams is given and a named environment artifact exists;
	/// otherwise the terminal is just opened.
	/// </summary>
	GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl OpenIdfTerminal(string extraparams = null)
	{
		var esp = cxj?.m3<m51>() ?? throw new Exception("Failed to locate ESP-IDF project subsystem");
		var cmake = cxj?.y3<r53>(false) ?? throw new Exception("Failed to locate CMake build subsystem");
		var cp = esp.m(cxj, v.IDFCheckout, "sdkconfig", cxj.j3.a_2_2_2_2_2(cmake.s.BinaryDirectory), false, "");
		var model = ToolchainRegistry.p2.v_2.z2(km4.h) as GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl ?? throw new Exception("Failed to open smart terminal");
		if (extraparams != null)
		{
			var artifacts = new List<GardaTec.Terminal.ProjectLevelSmartTerminalContext.IProjectLevelArtifact>();
			cmake.d_4(cxj, artifacts);
			var settings = artifacts.OfType<GardaTec.Terminal.ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon>().FirstOrDefault();
			if (settings != null)
				model.StartCommand(new GardaTec.Terminal.TerminalProcessRequest(
					$"idf.py -B \"{cp.h}\" {extraparams}",
					new DocumentPath(cxj.j2, null, null),
					(ModifiedEnvirionment)settings));
		}
		return model;
	}

	/// <summary>
	/// Requests for the primary executable are answered with the main component's folder. This
	/// throws when no main component was found.
	/// </summary>
	public override string GetComponentPath(CMakeTargetModel.CMakeTarget sourceComponent, string magicRoot, bool localManagementValue)
	{
		if (sourceComponent == IdfProject?.a)
			sourceComponent = IdfProject.h ?? throw new Exception("Could not find main component for ESP-IDF project.");
		return base.GetComponentPath(sourceComponent, magicRoot, localManagementValue);
	}

	/// <summary>
	/// Builds the first target named "flash" from r5, and throws when there is none.
	/// </summary>
	public void BuildFlashTarget(bool? serverEnabled)
	{
		var flash = r5?.a?.b?.FirstOrDefault(t => t.b1.name == "flash");
		if (flash == null) throw new Exception("Failed to locate the 'flash' target");
		p4(flash, VirtualProjectBuildType.Build, false, true, false);
	}

	public override BuildTargetModel[] ResolvedBuildTargets
	{
		get
		{
			// Replaces each k81 in the array from base.q with its inner model e, in place, so
			// callers see the wrapped target models.
			var res = base.q;
			for (int i = 0; i < res.Length; i++)
				if (res[i] is k81 ep) res[i] = ep.e;
			return res;
		}
	}

	/// <summary>
	/// The primary executable is never skipped; every other target defers to the base rule.
	/// </summary>
	protected override bool ShouldSkipTarget(CMakeTargetModel.CMakeTarget target) => target?.b1.type == "EXECUTABLE" ? false : base.ShouldSkipTarget(target);

	/// <summary>
	/// True when the selected target is one of the ComponentTarget entries inserted by
	/// GetBuildTargets.
	/// </summary>
	public bool IsUnitTestMode => a6 is ComponentTarget;

	public void UpdateTestComponents(CMakeTargetModel.CMakeTarget[] components, bool add)
	{
		// Components are identified by folder name. The refresh runs only when the enabled list
		// actually changed.
		if (!SetEnabledUnitTests(components.ArraySelect(c => Path.GetFileName(c.t)), add))
			DebugNotice.j("Could not find any test components to update");
		else
		{
			h();
			v1(BindableElement.j4.d, 0);
		}
	}

	/// <summary>
	/// Adding takes the union without duplicates, and removing subtracts the names. The result is
	/// whether the count changed: [a,b] plus [b,c] gives [a,b,c] and true, while [a,b] plus [b]
	/// gives false.
	/// </summary>
	public bool SetEnabledUnitTests(string[] testedComponents, bool add)
	{
		var tv = v;
		var prev = tv.EnabledUnitTests?.Length ?? 0;
		if (add)
			tv.EnabledUnitTests = tv.EnabledUnitTests.EnsureNotNull().Concat(testedComponents).Distinct().ToArray();
		else
			tv.EnabledUnitTests = tv.EnabledUnitTests.EnsureNotNull().Except(testedComponents).ToArray();
		return prev != tv.EnabledUnitTests.Length;
	}

	public IdfSubsystemBase IdfSubsystem => (IdfSubsystemBase)y1;

	internal Binding CreateSession(qk5 task)
	{
		// Keeps the session in i; DisposeSession releases it and ignores any error.
		return i = new r41(this, task);
	}

	static EspIdfProject()
	{
		// Three toolchain matchers: one for the esp32 strings, one for the esp8266 strings, and
		// one accepting either.
		n = new jj1((ToolchainType)1, "xtensa-esp32-elf;esp32", null);
		e = new jj1((ToolchainType)1, "xtensa-lx106-elf;esp8266", null);
		j = new jj1((ToolchainType)1, "xtensa-esp32-elf;esp32;xtensa-lx106-elf;esp8266", null);
	}

	protected override void DisposeSession(bl data)
	{
		base.DisposeSession(data);
		try
		{
			i?.c();
		}
		catch { }
	}

	class ComponentTarget : ComponentTargetBase
	{
		/// <summary>
		/// Wraps the registry entry for the given file, so it can stand in the target list next to
		/// its CMake target.
		/// </summary>
		public ComponentTarget(BindableElement model, string existingFile)
			: base(model, ComponentRegistry.j(existingFile), null) { }
	}

	public partial struct ESPIDFFlasherArgs
	{
		/// <summary>
		/// Yields an offset-and-path pair for each flash file, in the dictionary's enumeration
		/// order, followed by the extra write arguments, all joined by single spaces.
		/// </summary>
		public string GetCommandLine(string buildDir)
		{
			// Each flash file becomes an offset followed by its path under the build folder with
			// forward slashes; entries with empty paths are dropped with their offset, and
			// write_flash_args follow the file list.
			return string.Join(" ", flash_files.EnsureNotNull().Where(kv => !string.IsNullOrEmpty(kv.Value))
				.SelectMany((kv) => new[] { kv.Key, string.IsNullOrEmpty(kv.Value) ? "" : PathNames.g(buildDir.Replace('\\', '/'), kv.Value) })
				.Where(s => s != "")
				.Concat(write_flash_args.EnsureNotNull())
				.ToArray());
		}
	}
}
