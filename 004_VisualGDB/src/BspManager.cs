/*
 * Finds, caches and serves the board support packages, debug packages and framework packages
 * stored under a base folder. It also serves BSPs registered in the current user's registry and
 * BSPs synthesized from toolchain installations. The constructor settles the base folders from the
 * registry, then scans the BSP tree, the debug packages and the EFPs into private lists. It can
 * also regenerate the MSBuild and CMake files that map BSP IDs, versions and framework IDs to
 * folders. Later queries filter those lists by a toolchain's GNU target, compatible target and
 * toolchain ID, and they reload package XML on demand; folder-based loads and synthesized BSPs are
 * cached in dictionaries. Install-path helpers and .bsplink files place new packages into the same
 * tree layout so the next scan finds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BSPEngine;
using Microsoft.Win32;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// Main object encapsulating access to the known BSPs, debug packages and frameworks
/// </summary>
internal class BspManager : IDisposable
{
	/// <summary>
	/// Base directories used by the BSP engine
	/// </summary>
	public readonly BSPEngine.SystemDirectories Directories;

	/// <summary>
	/// Created in the constructor after the directories are settled. Its AllToolchains list
	/// supplies the KeilMDK and IAR entries of the generated BSP lists. It also rewrites its own
	/// toolchain props file when regeneration is requested.
	/// </summary>
	public ToolchainResolver Toolchains;

	/// <summary>
	/// Built from a HostSettings instance, an EspressifPathProvider that reads and saves the tool
	/// and SDK folders in the shared settings, and rules loaded from the ESPIDF.xml resource.
	/// </summary>
	public EspIdfLocations SdkManager;

	/// <summary>
	/// Loads all known BSPs, debug packages and frameworks
	/// </summary>
	/// <param name="regenerateFiles">If true, the MSBuild and CMake files used to locate the packages will be updated.</param>
	/// <param name="waitForIdle">If true, the constructor will wait until all pending background activity is complete.</param>
	public BspManager(bool regenerateFiles, bool waitForIdle = true)
	{
		var hostSettings = new HostSettings();
		SdkManager = new EspIdfLocations(hostSettings, new EspressifPathProvider(), new XmlResource<VendorSDKManager.ESPIDF.ESPIDFRules>(new string[] { "ESPIDF.xml" }));

		// Both timestamps are taken before anything else in the constructor runs, and
		// HasPropsChanged later compares them with the files' current write times. A file that
		// does not exist reads as DateTime.MinValue both times, so it never counts as changed.
		m_LastBSPDetectionTime = GetDetectionTimestamp(FindBspPropsFile);
		m_LastEClipseDetectionTime = GetDetectionTimestamp("FindToolchain.props");

		// Team settings are reloaded only when the caller asked to wait for idle.
		if(waitForIdle)
			AppHost.ActionRunner.TeamSettings?.Reload(true, VisualGDB.Backend.TeamSettings.TeamSettingsEngine.EngineMode.Automatic);
		try
		{
			// A base directory stored under the settings key in the current user's registry
			// overrides the default. Registry errors are swallowed and an empty value is ignored,
			// so either case leaves Base unset for the fallback below.
			using (var rk = Microsoft.Win32.Registry.CurrentUser?.OpenSubKey(SettingsRegistryKey))
			if (rk != null)
			{
				var val = rk.GetValue(BaseDirectory2) as string;
				if (!string.IsNullOrEmpty(val))
					Directories.Base = val;
			}
		}
		catch
		{
		}
		// Base must be settled here, because SdkBaseDirectory reads it and the EFP default below
		// is derived from it.
		if (Directories.Base == null)
			Directories.Base = AppHost.DataDirectory;

		try
		{
			using (var rk = Microsoft.Win32.Registry.CurrentUser?.OpenSubKey(SettingsRegistryKey))
			if (rk != null)
			{
				// EFPBaseDirectory is read the same way. When it is absent, EFPBase stays null and
				// is given a default after this block.
				var val = rk.GetValue("EFPBaseDirectory") as string;
				if (!string.IsNullOrEmpty(val))
					Directories.EFPBase = val;
			}
		}
		catch
		{
		}

		// With no registry value, EFPBase becomes <Base>\EmbeddedEFPs.
		Directories.EFPBase = Directories.EFPBase ?? Path.Combine(SdkBaseDirectory, "EmbeddedEFPs");
		Directories.TestFWBase = AppHost.TestFrameworksDirectory;


		Toolchains = new ToolchainResolver();
		try
		{
			// The order matters: BSPs first, then debug packages, then EFPs, which read the
			// Directories.EFPBase set above. Any exception escaping these steps is swallowed and
			// skips the steps after it, leaving those lists empty.
			string root = SdkBaseDirectory;
			RefreshLocalBSPsFromBSPTree(root);

			string debugMethodRoot = Path.Combine(root, "EmbeddedDebugPackages");
			if (Directory.Exists(debugMethodRoot))
			{
				LoadDebugPackages(debugMethodRoot, m_EmbeddedDebugMethodSummaries);
			}
			RefreshEFPsFromBSPTree(root);
		}
		catch { }
		// Regeneration runs only after every list has been filled, because the BSP, CMake,
		// components and frameworks files are all built from the scanned BSPs, toolchains and
		// EFPs.
		if (regenerateFiles)
		{
			Toolchains.UpdateToolchainPropsFile();
			var fileList = EnumerateBSPsInDirectoryTree();
			UpdateBSPPropsFile(fileList);
			UpdateBSPCMakeFile(fileList);
			UpdateComponentsPropsFile();
			UpdateFrameworksCMakeFile();
		}
	}

	/// <summary>
	/// Builds the two lists written into FindBSP.props and FindBSP.cmake. SummaryEntries gets one
	/// entry per BSP found in the tree or imported, in the dictionary's group order and each
	/// group's list order. ToolchainEntries comes from installed KeilMDK toolchains, whose packs
	/// are deduplicated through a HashSet so a pack reached from two toolchains is listed once, and
	/// from IAR installations, whose device packages are added without deduplication. Other
	/// subtypes contribute nothing.
	/// </summary>
	private BspPathLists EnumerateBSPsInDirectoryTree()
	{
		BspPathLists fileList = new BspPathLists();
		foreach (var kv in m_EmbeddedBSPsByBase)
			foreach (var bsp in kv.Value)
				fileList.SummaryEntries.Add(new BspPathEntry { Id = bsp.ID, Version = bsp.Version, Directory = bsp.Directory.WithForwardSlashes() });
		HashSet<KeilBspSynthesizer.PackEntry> knownPacks = new HashSet<KeilBspSynthesizer.PackEntry>();
		foreach (var tc in Toolchains.AllToolchains)
			switch (GetSubtype(tc?.BSPToolchain))
			{
				case ToolchainSubtype.KeilMDK_ARM:
				case ToolchainSubtype.KeilMDK_8051:
					foreach (var pack in KeilBspSynthesizer.ScanPackEntries(tc.Location))
						if (knownPacks.Add(pack))
							fileList.ToolchainEntries.Add(new BspPathEntry { Id = pack.Id.ToString(), Version = pack.Version, Directory = pack.Path.WithForwardSlashes() });
					break;
				case ToolchainSubtype.IAR:
					foreach (var dev in IarBspSynthesizer.EnumerateDevicePackages(tc.Location))
						fileList.ToolchainEntries.Add(new BspPathEntry { Id = dev.Id.ToString(), Version = dev.Version, Directory = dev.Directory.WithForwardSlashes() });
					break;
			}
		return fileList;
	}

	/// <summary>
	/// Writes the MSBuild file that maps BSP_ID and BSP_VERSION to BSP_ROOT. MSBuild evaluates
	/// properties in document order, and a later assignment replaces an earlier one. So when
	/// BSP_VERSION is empty and several versions of one ID match, the last line wins: with X 1.0
	/// listed before X 2.0, BSP_ROOT ends as the 2.0 directory. Toolchain entries sit in a later
	/// group, so they override tree entries with the same ID.
	/// </summary>
	private void UpdateBSPPropsFile(BspPathLists lists)
	{
		var writer = new IndentedStringWriter();
		writer.WriteLine("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");
		writer.Indent();
		// This group applies only when a BSP ID is given and no project-relative BSP path is set.
		// The in-place ID is resolved against the project directory before any listed entry.
		writer.WriteLine("<PropertyGroup Condition=\"('$(BSP_ID)' != '') and ('$(RelativeBSPPath)' == '')\">");
		writer.Indent();
		writer.WriteLine("<BSP_ROOT Condition=\"('$(BSP_ID)' == 'com.visualgdb.bsp.in-place')\">$(ProjectDir)$(InPlaceBSPSubdir)</BSP_ROOT>");
		foreach (var entry in lists.SummaryEntries)
			writer.WriteLine("<BSP_ROOT Condition=\"('$(BSP_ID)' == '" + entry.Id + "') and (('$(BSP_VERSION)' == '" + entry.Version + "') or ('$(BSP_VERSION)' == ''))\">" + entry.Directory + "</BSP_ROOT>");
		writer.Unindent();
		writer.WriteLine("</PropertyGroup>");
		writer.WriteLine("");
		writer.WriteLine("<PropertyGroup Condition=\"'$(RelativeBSPPath)' == ''\">");
		writer.Indent();
		foreach (var entry in lists.ToolchainEntries)
			writer.WriteLine("<BSP_ROOT Condition=\"('$(BSP_ID)' == '" + entry.Id + "') and (('$(BSP_VERSION)' == '" + entry.Version + "') or ('$(BSP_VERSION)' == ''))\">" + entry.Directory + "</BSP_ROOT>");
		writer.Unindent();
		writer.WriteLine("</PropertyGroup>");
		writer.WriteLine("");
		// A non-empty RelativeBSPPath takes precedence over every ID lookup, because both groups
		// above require it to be empty.
		writer.WriteLine("<PropertyGroup Condition=\"'$(RelativeBSPPath)' != ''\">");
		writer.Indent();
		writer.WriteLine("<BSP_ROOT>$(ProjectDir)$(RelativeBSPPath)</BSP_ROOT>");
		writer.Unindent();
		writer.WriteLine("</PropertyGroup>");
		writer.WriteLine("");
		writer.Unindent();
		writer.WriteLine("</Project>");
		TextFileExtensions.WriteFileIfChanged(writer, FindBspPropsFile);
	}

	/// <summary>
	/// CMake counterpart of the props file, with one if block per entry: tree entries first, then
	/// toolchain entries. Each matching block reassigns BSP_ROOT, so the same last-match-wins rule
	/// applies when BSP_VERSION is empty.
	/// </summary>
	private void UpdateBSPCMakeFile(BspPathLists lists)
	{
		var writer = new IndentedStringWriter();
		foreach (var entry in lists.SummaryEntries.Concat(lists.ToolchainEntries))
		{
			writer.WriteLine("if((\"${BSP_ID}\" STREQUAL \"" + entry.Id + "\") AND ((\"${BSP_VERSION}\" STREQUAL \"" + entry.Version + "\") OR (\"${BSP_VERSION}\" STREQUAL \"\")))");
			writer.Indent();
			writer.WriteLine("set(BSP_ROOT \"" + entry.Directory.WithForwardSlashes() + "\")");
			writer.Unindent();
			writer.WriteLine("endif()");
		}
		TextFileExtensions.WriteFileIfChanged(writer, FindBspCmakeFile);
	}

	/// <summary>
	/// Writes a CMake file that sets EFP_BASE and TESTFW_BASE and defines two functions. The first
	/// includes framework.cmake from every EFP whose frameworks are referenced; the second includes
	/// the framework.cmake of the named test framework. An exception is logged and the file is not
	/// written, because writing is the last step.
	/// </summary>
	private void UpdateFrameworksCMakeFile()
	{
		try
		{
			var writer = new IndentedStringWriter();
			writer.WriteLine("set (EFP_BASE \"" + Directories.EFPBase.WithForwardSlashes() + "\")");
			writer.WriteLine("set (TESTFW_BASE \"" + AppHost.TestFrameworksDirectory.WithForwardSlashes() + "\")");
			writer.WriteLine("");
			writer.WriteLine("function(visualgdb_instantiate_external_frameworks)");
			writer.Indent();
			foreach (var efp in m_EmbeddedEFPs)
			{
				var ids = efp.Package.Frameworks.EnsureNotNull().Select(fw => fw.ID).WhereNotNull();
				// The condition ORs one DefinedFramework test per non-null framework ID, so the
				// package's cmake file is included if any of its frameworks is used. For IDs A and
				// B the condition reads (<test for A>) OR (<test for B>).
				string condition = string.Join(" OR ", ids.Select(id => "(" + ConditionCompiler.DefinedFramework(id) + ")").ToArray());
				// The include block is emitted once per package that declares at least one
				// framework, however many frameworks it declares.
				foreach (var fw in efp.Package.Frameworks.EnsureNotNull().Take(1))
				{
					writer.WriteLine("if(" + condition + ")");
					writer.Indent();
					writer.WriteLine("include(\"" + efp.Directory.WithForwardSlashes() + "/framework.cmake\")");
					writer.Unindent();
					writer.WriteLine("endif()");
				}
			}
			writer.Unindent();
			writer.WriteLine("endfunction()");
			writer.WriteLine("");
			writer.WriteLine("function(visualgdb_instantiate_test_framework framework)");
			writer.Indent();
			// The first flag turns the sequence into if, elseif, ..., endif. endif is written only
			// if at least one test framework produced an if, so with none installed the function
			// body stays empty.
			bool first = true;
			foreach (var kv in AppHost.InstalledTestFrameworks())
			{
				string keyword = first ? "if" : "elseif";
				first = false;
				writer.WriteLine(keyword + "(\"${framework}\" STREQUAL \"" + kv.Key.ID + "\")");
				writer.Indent();
				writer.WriteLine("include(\"" + kv.Value.WithForwardSlashes() + "/framework.cmake\")");
				writer.Unindent();
			}
			if (!first)
				writer.WriteLine("endif()");
			writer.Unindent();
			writer.WriteLine("endfunction()");
			TextFileExtensions.WriteFileIfChanged(writer, FindFrameworksFile);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to update framework list file");
		}
	}

	/// <summary>
	/// Writes the MSBuild components file. It sets the package base folders, overrides TESTFW_BASE
	/// per WSL distribution, imports the remote-host, toolchain and BSP props files, and finally
	/// derives TOOLCHAIN_ROOT.
	/// </summary>
	private void UpdateComponentsPropsFile()
	{
		var writer = new IndentedStringWriter();
		writer.WriteLine("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");
		writer.Indent();
		writer.WriteLine("<PropertyGroup>");
		writer.Indent();
		writer.WriteLine("<EFP_BASE>" + Directories.EFPBase + "</EFP_BASE>");
		writer.WriteLine("<TESTFW_BASE_LOCAL>" + AppHost.TestFrameworksDirectory + "</TESTFW_BASE_LOCAL>");
		writer.WriteLine("<TESTFW_BASE>$(TESTFW_BASE_LOCAL)</TESTFW_BASE>");
		writer.WriteLine("<VisualGDBProfileVersion>6.2</VisualGDBProfileVersion>");
		writer.Unindent();
		writer.WriteLine("</PropertyGroup>");
		writer.WriteLine("<PropertyGroup>");
		writer.Indent();
		// For each WSL distribution whose Linux form of the test-framework folder is known,
		// TESTFW_BASE is replaced when that distribution is the RemoteBuildHost. Distributions
		// whose path converts to null keep the Windows default taken from TESTFW_BASE_LOCAL.
		foreach (ExecutionContext host in AppHost.WslDistributions.GetDistributions(true))
		{
			string remotePath = host.WindowsToLinuxPath(AppHost.TestFrameworksDirectory);
			if (remotePath != null)
				writer.WriteLine(string.Format("<TESTFW_BASE Condition=\"'$(RemoteBuildHost)' == '{0}'\">{1}</TESTFW_BASE>", host.Name, remotePath));
		}
		writer.Unindent();
		writer.WriteLine("</PropertyGroup>");
		// Each import is guarded by Exists, so a missing detection file does not break evaluation.
		// The imports come before the TOOLCHAIN_ROOT group because MSBuild evaluates in order, so
		// a ToolchainDir defined in any imported file is visible when TOOLCHAIN_ROOT is assigned.
		foreach (var file in new string[] { "FindRemoteHost.props", "FindToolchain.props", FindBspPropsFile })
			writer.WriteLine("<Import Condition=\"Exists('$(MSBuildThisFileDirectory)" + file + "')\" Project=\"$(MSBuildThisFileDirectory)" + file + "\"/>");
		writer.WriteLine("<PropertyGroup>");
		writer.Indent();
		writer.WriteLine("<TOOLCHAIN_ROOT>$(ToolchainDir)</TOOLCHAIN_ROOT>");
		writer.Unindent();
		writer.WriteLine("</PropertyGroup>");
		writer.Unindent();
		writer.WriteLine("</Project>");
		TextFileExtensions.WriteFileIfChanged(writer, FindComponentsFile);
	}

	/// <summary>
	/// Summaries of all known BSPs, grouped by GNU target. Each list is sorted by BSP ID and version to guarantee persistent load order
	/// </summary>
	private Dictionary<string, List<ExtendedBSPSummary>> m_EmbeddedBSPsByBase = new Dictionary<string, List<ExtendedBSPSummary>>(StringComparer.InvariantCultureIgnoreCase);


	/// <summary>
	/// All debug method summaries
	/// </summary>
	List<DMSPSummary> m_EmbeddedDebugMethodSummaries = new List<DMSPSummary>();
	/// <summary>
	/// All EFP summaries
	/// </summary>
	List<EFPSummary> m_EmbeddedEFPs = new List<EFPSummary>();

	/// <summary>
	/// Synthesized BSPs found by FindBsp, keyed by subtype, toolchain directory, BSP ID and
	/// version. Only lookups that returned a BSP are stored.
	/// </summary>
	Dictionary<string, LoadedBSP> m_SynthesizedBSPsForToolchains = new Dictionary<string, LoadedBSP>();
	/// <summary>
	/// Loaded BSPs keyed by full folder path, compared ignoring case. Every access is made under a
	/// lock on this dictionary.
	/// </summary>
	Dictionary<string, LoadedBSP> m_CachedBSPs = new Dictionary<string, LoadedBSP>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// Gets all utility EFPs across all known BSPs.
	/// </summary>
	public IEnumerable<EmbeddedFrameworkPackage> EmbeddedFrameworkPackages => m_EmbeddedEFPs.Select(x => x.Package);

	/// <summary>
	/// Loads and yields all known BSPs
	/// </summary>
	/// <returns></returns>
	public IEnumerable<LoadedBSP> EnumerateLoadedBsps()
	{
		// Each summary is loaded again, with no toolchain, on every enumeration, lazily as the
		// caller advances. A BSP that throws is skipped silently.
		foreach(var e in m_EmbeddedBSPsByBase)
			foreach (var bsp in e.Value)
			{
				LoadedBSP loaded = null;
				try
				{
					loaded = LoadedBSP.Load(bsp, null);
				}
				catch
				{
					continue;
				}

				yield return loaded;
			}
	}

	/// <summary>
	/// Every BSP found in the BSP tree or imported, as it was loaded when the tree was scanned, with
	/// the multi-version folder it sits in.
	/// </summary>
	public IEnumerable<ExtendedBSPSummary> FindAllLoadedBSPs() => m_EmbeddedBSPsByBase.Values.SelectMany(l => l).ToArray();

	/// <summary>
	/// Registers an imported BSP so that it will be loaded together with the embedded ones.
	/// </summary>
	/// <param name="target"></param>
	/// <param name="id"></param>
	/// <param name="directory"></param>
	public void RegisterImportedBsp(string target, string id, string directory)
	{
		// The registry value is named by the BSP ID and sits under one subkey per target. It is
		// read back in RefreshLocalBSPsFromBSPTree, so the BSP appears in the lists of a
		// BspManager constructed afterwards.
		Diagnostics2.Log.Info("Registering BSP(" + id + ") for " + target + " in " + directory + "...");

		using (var dir = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\ImportedBSPs\" + target))
			dir.SetValue(id, directory);
	}

	/// <summary>
	/// Pairs a parsed EDP.xml with the folder it came from, as yielded by EnumerateDebugPackages.
	/// </summary>
	public class DebugPackageEntry
	{
		public EmbeddedDebugPackage Package;
		public string Directory;
	}

	/// <summary>
	/// Parses EDP.xml again for every package found at construction, on each enumeration. A package
	/// that no longer parses is skipped without logging.
	/// </summary>
	public IEnumerable<DebugPackageEntry> EnumerateDebugPackages()
	{
		foreach (var summary in m_EmbeddedDebugMethodSummaries)
		{
			EmbeddedDebugPackage package = null;
			try
			{
				package = XmlTools.LoadObject<EmbeddedDebugPackage>(Path.Combine(summary.Directory, "EDP.xml"), PropertyEntry.EntryTypes);
			}
			catch
			{
				continue;
			}

			yield return new DebugPackageEntry { Package = package, Directory = summary.Directory };
		}
	}

	/// <summary>
	/// Returns all BSPs for the loaded toolchain. BSPs for Keil and IAR toolchains are synthesized from the toolchain installation,
	/// other BSPs are selected from the known BSPs matching the GNU target and toolchain ID.
	/// </summary>
	/// <param name="loadedToolchain"></param>
	/// <param name="idHint">Optional ID of the BSP that is likely to be requested.</param>
	/// <returns>Collection of loaded BSPs for the given toolchain.</returns>
	public List<LoadedBSP> GetBspsForToolchain(LoadedToolchain loadedToolchain, string idHint)
	{
		var result = new List<LoadedBSP>();
		if (loadedToolchain?.Toolchain == null)
			return result;

		// KeilMDK toolchains always synthesize their whole BSP list and ignore idHint.
		if(loadedToolchain.Toolchain.Subtype == ToolchainSubtype.KeilMDK_ARM || loadedToolchain.Toolchain.Subtype == ToolchainSubtype.KeilMDK_8051)
		{
			var converter = new KeilBspSynthesizer();
			using (Diagnostics2.Log.Measure("Synthesizing BSPs from Keil packs", -1))
				return converter.LoadBspsForToolchain(loadedToolchain);
		}
		else if (loadedToolchain.Toolchain.Subtype == ToolchainSubtype.IAR)
		{
			var converter = new IarBspSynthesizer(loadedToolchain.Directory);
			// For IAR, a non-empty hint is tried first. When it yields a BSP, only that one is
			// returned and the full device list is not synthesized; otherwise all packages are
			// synthesized.
			if (!string.IsNullOrEmpty(idHint))
			{
				var singleBsp = converter.LoadBspForId(loadedToolchain, idHint);
				if (singleBsp != null)
					return new List<LoadedBSP> { singleBsp };
			}

			using (Diagnostics2.Log.Measure("Synthesizing BSPs from IAR device lists", -1))
				return converter.LoadPackagesForToolchain(loadedToolchain);
		}

		// Generic toolchains use the scanned lists. The GNU target's group is used if present, and
		// the compatible target's group only when the primary key is missing. Example: GNUTargetID
		// A is absent and CompatibleTargetID B is present, so group B is searched.
		if (!m_EmbeddedBSPsByBase.TryGetValue(loadedToolchain.Toolchain.GNUTargetID, out var bsps))
		{
			if (string.IsNullOrEmpty(loadedToolchain.Toolchain.CompatibleTargetID) || !m_EmbeddedBSPsByBase.TryGetValue(loadedToolchain.Toolchain.CompatibleTargetID, out bsps))
				return result;
		}
		
		foreach (var bsp in bsps)
		{
			try
			{
				// Entries are still filtered: the BSP's GNUTarget must equal one of the
				// toolchain's two IDs. A BSP with a ToolchainID loads only for that exact
				// toolchain, while a null ToolchainID accepts any toolchain. A failed load is
				// logged and the remaining BSPs continue.
				if(bsp.GNUTarget != loadedToolchain.Toolchain.GNUTargetID && bsp.GNUTarget != loadedToolchain.Toolchain.CompatibleTargetID)
					continue;

				if(bsp.ToolchainID != null && bsp.ToolchainID != loadedToolchain.Toolchain.ToolchainID)
					continue;
				result.Add(LoadedBSP.Load(bsp, loadedToolchain));
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to load BSP from " + bsp?.Directory);
			}
		}
		return result;
	}

	

	/// <summary>
	/// Enumerates all loaded debug methods for the loaded BSP
	/// </summary>
	/// <param name="loadedBSP"></param>
	/// <returns></returns>
	public List<LoadedBSP.LoadedDebugMethod> GetDebugMethodsFor(LoadedBSP loadedBSP)
	{
		// A null BSP yields an empty list. Methods from every matching package are appended to one
		// list in the order the packages were scanned; a package that throws is skipped without
		// logging.
		var result = new List<LoadedBSP.LoadedDebugMethod>();
		if (loadedBSP == null)
			return result;
		foreach (var dpSummary in m_EmbeddedDebugMethodSummaries)
		{
			try
			{
				if (MatchesDebugPackage(dpSummary, loadedBSP))
				{
					LoadedBSP.LoadedDebugMethod.LoadMethodsFromPackage(dpSummary.Directory, Path.Combine(dpSummary.Directory, "EDP.xml"), result);
				}
			}
			catch
			{
			}
		}
		return result;
	}

	/// <summary>
	/// Checks if the specified loaded BSP matches the filters in the given debug method summary
	/// </summary>
	/// <param name="dpSummary"></param>
	/// <param name="loadedBSP"></param>
	/// <returns></returns>
	public static bool MatchesDebugPackage(DMSPSummary dpSummary, LoadedBSP loadedBSP)
	{
		// A null filter always passes. The BSP filter is tried on the BSP's package ID, which is
		// empty when there is no BSP object, and then on OriginatingBSP; the negative BSP filter
		// is checked only against the package ID. Example: filter ^stm32 with package ID
		// custom.bsp and OriginatingBSP stm32.x passes this first test.
		var bspId = loadedBSP.BSP?.PackageID ?? "";
		if (dpSummary.BSPFilter?.IsMatch(bspId) == false)
		{
			if (loadedBSP.OriginatingBSP == null || !dpSummary.BSPFilter.IsMatch(loadedBSP.OriginatingBSP))
				return false;
		}

		if (dpSummary.NegativeBSPFilter?.IsMatch(bspId) == true)
			return false;

		// The toolchain ID filter, like the GNU target filters below, is ignored when the BSP has
		// no toolchain.
		if (dpSummary.ToolchainIDFilter != null)
			if (loadedBSP.Toolchain != null && !dpSummary.ToolchainIDFilter.IsMatch(loadedBSP.Toolchain.Toolchain.ToolchainID))
				return false;

		var toolchain = loadedBSP.Toolchain;
		if (toolchain != null)
		{
			// The positive target filter passes if it matches either GNUTargetID or a non-empty
			// CompatibleTargetID. The negative filter rejects the BSP if it matches either one.
			var positive = dpSummary.GNUTargetFilter;
			if (positive != null && !positive.IsMatch(toolchain.Toolchain.GNUTargetID))
			{
				if (string.IsNullOrEmpty(toolchain.Toolchain.CompatibleTargetID) || !positive.IsMatch(toolchain.Toolchain.CompatibleTargetID))
					return false;
			}
			var negative = dpSummary.NegativeTargetFilter;
			if (negative != null)
			{
				if (negative.IsMatch(toolchain.Toolchain.GNUTargetID))
					return false;
				if (!string.IsNullOrEmpty(toolchain.Toolchain.CompatibleTargetID) && negative.IsMatch(toolchain.Toolchain.CompatibleTargetID))
					return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Checks if VisualGDB contains a debug method with the exact ID.
	/// </summary>
	/// <param name="requestedMethodId"></param>
	/// <returns></returns>
	public bool HasDebugMethod(string requestedMethodId)
	{
		// Exact, case-sensitive comparison across every scanned package, regardless of which BSPs
		// each package accepts.
		foreach (var dm in m_EmbeddedDebugMethodSummaries)
			if(dm.AvailableMethods != null)
				foreach (var id in dm.AvailableMethods)
					if (id == requestedMethodId)
						return true;
		return false;
	}

	/// <summary>
	/// List of all installed EFPs matching the given toolchain
	/// </summary>
	/// <param name="loadedToolchain"></param>
	/// <returns></returns>
	public List<LoadedBSP.LoadedEFP> LoadEmbeddedFrameworks(LoadedToolchain loadedToolchain)
	{
		// EFP.xml is parsed again on every call, so each call returns fresh package objects. A
		// package is skipped only when it has a target filter, a toolchain is given, and neither
		// the GNU nor the compatible target ID matches; with a null toolchain every EFP is
		// returned. Unreadable packages are dropped silently.
		var result = new List<LoadedBSP.LoadedEFP>();
		foreach (var efpInfo in m_EmbeddedEFPs)
		{
			if ((efpInfo.GNUTargetFilter != null) && (loadedToolchain != null) && (!efpInfo.GNUTargetFilter.IsMatch(loadedToolchain?.Toolchain?.GNUTargetID ?? "")) && (!efpInfo.GNUTargetFilter.IsMatch(loadedToolchain?.Toolchain?.CompatibleTargetID ?? "")))
				continue;
			try
			{
				var efp = new LoadedBSP.LoadedEFP { Directory = efpInfo.Directory, Package = XmlTools.LoadObject<EmbeddedFrameworkPackage>(Path.Combine(efpInfo.Directory, "EFP.xml")) };
				result.Add(efp);
			}
			catch
			{
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the first framework whose ID or ClassID equals the argument, searching packages in
	/// scan order and using the objects parsed at construction. Returns null when none matches.
	/// </summary>
	public EmbeddedFramework FindEmbeddedFramework(string frameworkId)
	{
		foreach(var e in m_EmbeddedEFPs)
		{
			foreach (var fw in e.Package?.Frameworks ?? new EmbeddedFramework[] { })
			{
				if (fw.ID == frameworkId || fw.ClassID == frameworkId)
					return fw;
			}
		}
		return null;
	}

	/// <summary>
	/// Matches the argument against each EFPSummary's ID, not against the framework IDs that
	/// FindEmbeddedFramework compares.
	/// </summary>
	public bool HasEmbeddedFramework(string id)
	{
		foreach (var efpInfo in m_EmbeddedEFPs)
			if (efpInfo.ID == id)
				return true;
		return false;
	}

	/// <summary>
	/// Enumerates all frameworks from the EFPs matching the toolchain.
	/// </summary>
	/// <param name="loadedToolchain"></param>
	/// <returns></returns>
	public IEnumerable<EmbeddedFramework> EnumerateEmbeddedFrameworks(LoadedToolchain loadedToolchain)
	{
		// RelatedEFP is set on the freshly loaded framework objects before they are yielded, so
		// each framework carries its package and directory.
		foreach (var e in LoadEmbeddedFrameworks(loadedToolchain))
			foreach (var fw in e.Package?.Frameworks ?? new EmbeddedFramework[] { })
			{
				fw.RelatedEFP = e;
				yield return fw;
			}
	}

	/// <summary>
	/// Checks if BSPs for the given toolchain are synthesized from Keil packs
	/// </summary>
	/// <param name="toolchain"></param>
	/// <returns></returns>
	public static bool IsKeilSynthesized(ToolchainInfo toolchain)
	{
		// Only the two KeilMDK subtypes count; IAR toolchains return false here, although FindBsp
		// also synthesizes their BSPs.
		if (toolchain == null)
			return false;
		switch(toolchain.Subtype)
		{
			case ToolchainSubtype.KeilMDK_ARM:
			case ToolchainSubtype.KeilMDK_8051:
				return true;
		}
		return false;
	}

	public static bool IsSynthesizedToolchain(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain)
	{
		// The same test for a managed toolchain, made through its BSPToolchain. A null toolchain
		// maps to Generic and returns false.
		switch (GetSubtype(toolchain?.BSPToolchain))
		{
			case ToolchainSubtype.KeilMDK_ARM:
			case ToolchainSubtype.KeilMDK_8051:
				return true;
		}
		return false;
	}

	public static ToolchainSubtype GetManagedSubtype(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain)
	{
		return GetSubtype(toolchain?.BSPToolchain);
	}

	/// <summary>
	/// A null toolchain, or one without ToolchainInfo, maps to Generic, which FindBsp treats as
	/// using built-in and scanned BSPs only.
	/// </summary>
	public static ToolchainSubtype GetSubtype(LoadedToolchain toolchain)
	{
		var tc = toolchain?.Toolchain;
		if (tc != null)
			return tc.Subtype;
		return ToolchainSubtype.Generic;
	}

	/// <summary>
	/// Loads the BSP from the given directory. Loaded BSPs are cached by their full path.
	/// </summary>
	/// <param name="b"></param>
	/// <param name="bspFolder"></param>
	/// <returns></returns>
	public LoadedBSP LoadBspFromPath(LoadedToolchain b, string bspFolder)
	{
		// The path is made absolute so relative and absolute spellings share one cache entry. The
		// load runs outside the lock; a null result is not cached and is retried on the next call.
		var path = Path.GetFullPath(bspFolder);
		lock(m_CachedBSPs)
		{
			if (m_CachedBSPs.TryGetValue(path, out var cached))
				return cached;
		}

		var loaded = LoadedBSP.Load(new BSPSummary(path), b, LoadedBSP.BSPSource.FindBSPPropsInLocalDirectory);
		if (loaded == null)
			return null;

		lock (m_CachedBSPs)
			m_CachedBSPs[path] = loaded;
		return loaded;
	}

	/// <summary>
	/// Takes a BSP that was just written into folder in place of the one loaded from there before,
	/// so that LoadBspFromPath gives the new contents; a null BSP drops the folder's entry.
	/// </summary>
	public void ReloadFromFolder(LoadedBSP bsp, string folder)
	{
		// Uses the same full-path key as LoadBspFromPath, so a relative folder name reaches the
		// same entry.
		var path = Path.GetFullPath(folder);
		lock (m_CachedBSPs)
		{
			if (bsp == null)
				m_CachedBSPs.Remove(path);
			else
				m_CachedBSPs[path] = bsp;
		}
	}

	/// <summary>
	/// Tries to find a BSP with the given ID and (optional) version. If  version is not specified, the most recent version will be chosen.
	/// </summary>
	/// <param name="b"></param>
	/// <param name="bspID"></param>
	/// <param name="version"></param>
	/// <returns></returns>
	public LoadedBSP FindBsp(LoadedToolchain b, string bspID, string version)
	{
		// Lookup order: synthesized BSPs for non-Generic subtypes, then BSPs built into the
		// toolchain, then the scanned tree by target.
		if (b == null || bspID == null)
			return null;
		var systoolchain = GetSubtype(b);
		if(systoolchain != ToolchainSubtype.Generic)
		{
			LoadedBSP synthesized = null;
			// The cache key combines subtype, toolchain directory, ID and version, for example
			// IAR:<dir>|X|1.0. A failed synthesis is not cached, so it is retried on each call and
			// falls through to the later sources.
			var hash = $"{systoolchain}:{b.Directory}|{bspID}|{version}";
			if (!m_SynthesizedBSPsForToolchains.TryGetValue(hash, out synthesized))
			{
				if(systoolchain == ToolchainSubtype.KeilMDK_ARM || systoolchain == ToolchainSubtype.KeilMDK_8051)
				{
					var reverseConverter = new KeilBspSynthesizer();
					synthesized = reverseConverter.FindBsp(b, bspID, version);
				}
				else if(systoolchain == ToolchainSubtype.IAR)
				{
					var reverseConverter = new IarBspSynthesizer(b.Directory);
					synthesized = reverseConverter.LoadBspForId(b, bspID);
				}
				if (synthesized != null)
					m_SynthesizedBSPsForToolchains[hash] = synthesized;
			}

			if (synthesized != null)
				return synthesized;
		}

		var builtIn = b.LoadBuiltInBSPs().FirstOrDefault(x => x.BSP.PackageID == bspID);
		if (builtIn != null)
			return builtIn;
		if (!m_EmbeddedBSPsByBase.TryGetValue(b.Toolchain.GNUTargetID, out var bsps))
		{
			if (string.IsNullOrEmpty(b.Toolchain.CompatibleTargetID) || !m_EmbeddedBSPsByBase.TryGetValue(b.Toolchain.CompatibleTargetID, out bsps))
				return null;
		}

		ExtendedBSPSummary dir;
		// Without a version, candidates are sorted descending by version (y is compared with x),
		// so the first is the newest: of X 1.0 and X 2.0, 2.0 is picked. With a version, a BSP
		// outside a multi-version folder (MultiVersionContext null) matches whatever version was
		// asked. So requesting 2.0 of a single-folder X 1.5 returns 1.5.
		if (string.IsNullOrEmpty(version))
		{
			var candidates = bsps.Where(x => x.ID == bspID).ToList();
			candidates.Sort((x, y) => VersionComparer.Compare(y.Version, x.Version, false));
			dir = candidates.FirstOrDefault();
		}
		else
			dir = bsps.FirstOrDefault(x => x.ID == bspID && (x.Version == version || x.MultiVersionContext == null));

		// A load failure gives null, the same result as not finding the BSP.
		try
		{
			return dir == null ? null : LoadedBSP.Load(dir, b);
		}
		catch
		{
		}
		return null;
	}

	public void RemoveInstalledPackages()
	{
		foreach (var e in m_EmbeddedEFPs)
			FrameworkFileChecks.WriteRules(e.Package, e.Directory, true);
		foreach (var e in AppHost.InstalledTestFrameworks())
			FrameworkFileChecks.a(e.Key, e.Value, true);
	}

	/// <summary>
	/// Tries to find a specific BSP version. If the version is not specified, the most recent one is returned. Returns null on failure.
	/// </summary>
	/// <param name="id"></param>
	/// <param name="version"></param>
	/// <returns></returns>
	public ExtendedBSPSummary FindExtendedBsp(string id, string version)
	{
		// Groups are searched in dictionary order and the first group holding the ID wins. So
		// without a version, the newest version is chosen within that group, not across all
		// targets. Version matching follows FindBsp: a BSP outside a multi-version folder matches
		// any requested version.
		foreach (var list in m_EmbeddedBSPsByBase.Values)
		{
			ExtendedBSPSummary candidate;
			if (string.IsNullOrEmpty(version))
			{
				var candidates = list.Where(x => x.ID == id).ToList();
				candidates.Sort((x, y) => VersionComparer.Compare(y.Version, x.Version, false));
				candidate = candidates.FirstOrDefault();
			}
			else
				candidate = list.FirstOrDefault(x => x.ID == id && (x.Version == version || x.MultiVersionContext == null));
			if (candidate != null)
				return candidate;
		}
		return null;
	}

	/// <summary>
	/// Base directory containing all VisualGDB BSPs.
	/// </summary>
	public string SdkBaseDirectory => Directories.Base;

	/// <summary>
	/// Where the sample lists of SDKs (the nRF Connect SDK's) are kept once scanned.
	/// </summary>
	public string SampleCacheDirectory => Path.Combine(SdkBaseDirectory, "SampleCache");

	/// <summary>
	/// Resolves the name under the application data directory. A missing file or any I/O error
	/// yields DateTime.MinValue.
	/// </summary>
	DateTime GetDetectionTimestamp(string filename)
	{
		try
		{
			string fn = Path.Combine(AppHost.DataDirectory, filename);
			if (File.Exists(fn) )
				return File.GetLastWriteTime(fn);
		}
		catch
		{

		}
		return DateTime.MinValue;
	}

	/// <summary>
	/// True if the detection results have changed since this instance was created.
	/// </summary>
	public bool HasPropsChanged => m_LastBSPDetectionTime != GetDetectionTimestamp(FindBspPropsFile) || m_LastEClipseDetectionTime != GetDetectionTimestamp("FindToolchain.props");
	/// <summary>
	/// Lazily obtained object wrapping access to PicoSDK tools
	/// </summary>
	public ManagedToolchainBase PicoSdkTools => m_PicoSDKToolsManagr = m_PicoSDKToolsManagr ?? (AppHost.ActionRunner.VendorTools?.CreatePicoSDKToolsManager() ?? throw new Exception("Failed to initialize the PicoSDK tools manager"));
	/// <summary>
	/// Backing field for PicoSdkTools, set on the first successful access. When the vendor tools or
	/// the factory give null, the property throws and leaves the field null, so the next access
	/// tries again.
	/// </summary>
	ManagedToolchainBase m_PicoSDKToolsManagr;
	/// <summary>
	/// Lazily obtained object wrapping access to NRFConnect tools
	/// </summary>
	public NrfConnectManager NrfTools => m_NRFConnectManager = m_NRFConnectManager ?? (AppHost.ActionRunner.VendorTools?.CreateNRFConnectManager() ?? throw new Exception("Failed to initialize the NRFConnect tools manager"));
	/// <summary>
	/// Backing field for NrfTools, filled the same way as the PicoSDK field above.
	/// </summary>
	NrfConnectManager m_NRFConnectManager;

	/// <summary>
	/// Host services handed to EspIdfLocations: the extraction folder next to the executing
	/// assembly, the application's downloader and GUI service, at most 5 download threads, and
	/// error logging.
	/// </summary>
	public class HostSettings : IExtractionHost
	{
		public string ExtractorDirectory => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		public FileDownloader Downloader => AppHost.Downloader;
		public int DownloadThreadLimit => 5;

		public Dravidor.GUI.Portable.Services.PortableGUIService GUIService => AppHost.GUIService;

		public void LogException(Exception ex, string message)
		{
			Diagnostics2.Log.Error(ex, message);
		}

		/// <summary>
		/// Only ManagedToolchainBase commands are changed. Every PATH record gets the install
		/// directory appended, then the folder of the located CMake executable, each after a ';'
		/// separator. The CMake folder is skipped when no path is found, and without a PATH record
		/// nothing is added.
		/// </summary>
		public void AdjustBuildCommandEnvironment(BuildCommand operation, ref ModifiedEnvirionment.Record[] modifications)
		{
			if (operation is ManagedToolchainBase)
			{
				for (int i = 0; i < modifications.Length; i++)
				{
					if (modifications[i].VariableName == "PATH")
					{
						modifications[i].Value += ";" + AppHost.InstallDirectory;
						var mak = CcacheOptions.GetCMakePath(CcacheOptions.CMakeLocatorFlag.None, CcacheOptions.LocateMode.Prompt);
						if (!string.IsNullOrEmpty(mak))
							modifications[i].Value += ";" + Path.GetDirectoryName(mak);
					}
				}
			}
		}
	}

	/// <summary>
	/// Shared location where BSP detection results will be stored
	/// </summary>
	public const string FindBspPropsFile = "FindBSP.props";
	/// <summary>
	/// Write times of FindBSP.props and FindToolchain.props captured by the constructor and
	/// compared by HasPropsChanged.
	/// </summary>
	private readonly DateTime m_LastBSPDetectionTime, m_LastEClipseDetectionTime;
	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
	static extern uint GetShortPathName(
		   [MarshalAs(UnmanagedType.LPTStr)]
     string lpszLongPath,
		   [MarshalAs(UnmanagedType.LPTStr)]
     StringBuilder lpszShortPath,
		   int cchBuffer);

	/// <summary>
	/// One ID-and-version-to-folder line of the generated props and CMake files. ToString formats
	/// it as (id, version) =&gt; dir.
	/// </summary>
	private struct BspPathEntry
	{
		public string Id;
		public string Version;
		public string Directory;
		public override string ToString()
		{
			return "(" + Id + ", " + Version + ") => " + Directory;
		}

	}

	/// <summary>
	/// SummaryEntries come from the scanned tree and imports, ToolchainEntries from toolchain
	/// installations. The props file writes them in separate groups, with the toolchain group
	/// later.
	/// </summary>
	private class BspPathLists
	{
		public List<BspPathEntry> SummaryEntries = new List<BspPathEntry>();
		public List<BspPathEntry> ToolchainEntries = new List<BspPathEntry>();
	}

	public const string FindBspCmakeFile = "FindBSP.cmake";
	public const string FindFrameworksFile = "FindFrameworks.cmake";
	public const string FindComponentsFile = "FindComponents.props";
	/// <summary>
	/// A folder holding this marker file is treated as a multi-version folder. Each of its
	/// subfolders or links is one version of the BSP, and install paths get the version appended.
	/// </summary>
	public const string MultipleVersionsMarkerFile = "MultipleBSPVersions.txt";
	public const string MultipleVersionsMarkerText = "This directory contains multiple BSP versions, each one under a separate directory.\r\nThis file tells VisualGDB to load BSPs from those subdirectories. Do not remove it.";
	/// <summary>
	/// Opened under the current user's hive. The constructor reads the BaseDirectory and
	/// EFPBaseDirectory values from it.
	/// </summary>
	public const string SettingsRegistryKey = @"SOFTWARE\Dravidor\VisualGDB\BSPEngine";
	public const string BaseDirectory2 = "BaseDirectory";
	public const string EmbeddedBSPs = "EmbeddedBSPs";

	/// <summary>
	/// When false, IsMultiVersionDirectory always returns false. Marker folders are then loaded as
	/// single BSPs, and ComputeInstallPath never appends a version.
	/// </summary>
	public static bool IsEnabled = true;

	/// <summary>
	/// Returns null for a null pattern, which the filter checks treat as no restriction. An invalid
	/// pattern throws, and LoadDebugPackages' catch then drops that whole package.
	/// </summary>
	private static Regex TryCreateRegex(string pattern)
	{
		if (pattern == null)
			return null;
		return new Regex(pattern);
	}

	/// <summary>
	/// Reads EDP.xml from each direct subfolder of dir and appends a summary holding the compiled
	/// filters and the IDs of the supported debug methods. AvailableMethods stays null when no
	/// methods are declared. Folders without a readable EDP.xml are skipped silently, and a missing
	/// dir adds nothing.
	/// </summary>
	public static void LoadDebugPackages(string dir, List<DMSPSummary> result)
	{
		if (!Directory.Exists(dir))
			return;
		foreach (var subdir in Directory.GetDirectories(dir))
		{
			try
			{
				var package = XmlTools.LoadObject<EmbeddedDebugPackage>(Path.Combine(subdir, "EDP.xml"), PropertyEntry.EntryTypes);
				if (package != null)
				{
					var summary = new DMSPSummary { Directory = subdir };
					summary.GNUTargetFilter = TryCreateRegex(package.GNUTargetFilter);
					summary.NegativeTargetFilter = TryCreateRegex(package.NegativeTargetFilter);
					summary.ToolchainIDFilter = TryCreateRegex(package.ToolchainIDFilter);
					summary.BSPFilter = TryCreateRegex(package.BSPFilter);
					summary.NegativeBSPFilter = TryCreateRegex(package.NegativeBSPFilter);
					if (package.SupportedDebugMethods != null)
					{
						var methods = new List<string>();
						foreach (var method in package.SupportedDebugMethods)
							methods.Add(method.ID);
						summary.AvailableMethods = methods.ToArray();
					}
					result.Add(summary);
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Scans the direct subfolders of Directories.EFPBase, adding a summary for each EFP.xml that
	/// parses and skipping the rest silently.
	/// </summary>
	private void RefreshEFPsFromBSPTree(string dir)
	{
		if (!Directory.Exists(Directories.EFPBase))
			return;
		foreach (var subdir in Directory.GetDirectories(Directories.EFPBase))
		{
			try
			{
				var package = XmlTools.LoadObject<EmbeddedFrameworkPackage>(Path.Combine(subdir, "EFP.xml"), PropertyEntry.EntryTypes);
				if (package != null)
					m_EmbeddedEFPs.Add(new EFPSummary(subdir, package));
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Installs the assembly resolver before any plug-in loads. It then instantiates, through the
	/// parameterless constructor, every type assignable to IExternalProjectImporter in each DLL of
	/// the ProjectImporters folder. An exception inside one DLL is logged and abandons the rest of
	/// that DLL's types; an exception while listing the folder is logged and returns an empty list.
	/// </summary>
	public List<BSPEngine.IExternalProjectImporter> LoadExternalImporters()
	{
		LoadedBSP.LoadedDebugMethod.InstallAssemblyResolver();
		var result = new List<IExternalProjectImporter>();
		try
		{
			foreach (var file in Directory.GetFiles(AppHost.LocateBSPFolder("ProjectImporters"), "*.dll"))
			{
				try
				{
					var asm = Assembly.LoadFile(file);
					foreach (var type in asm.GetTypes())
					{
						if (typeof(IExternalProjectImporter).IsAssignableFrom(type))
							result.Add((IExternalProjectImporter)type.GetConstructor(new Type[0]).Invoke(null));
					}
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to load " + file);
				}
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to create a list of importers");
		}
		return result;
	}

	/// <summary>
	/// The SDK importers of the importer plug-ins (each makes a BSP from a vendor's SDK; the
	/// embedded wizard's device page offers them), found as LoadExternalImporters finds the
	/// project importers.
	/// </summary>
	public List<ISDKImporter> LoadSDKImporters()
	{
		// Each call loads the DLLs and constructs new importer instances again; no instances are
		// kept between calls.
		LoadedBSP.LoadedDebugMethod.InstallAssemblyResolver();
		var result = new List<ISDKImporter>();
		try
		{
			foreach (var file in Directory.GetFiles(AppHost.LocateBSPFolder("ProjectImporters"), "*.dll"))
			{
				try
				{
					var asm = Assembly.LoadFile(file);
					foreach (var type in asm.GetTypes())
						if (typeof(ISDKImporter).IsAssignableFrom(type))
							result.Add((ISDKImporter)type.GetConstructor(new Type[0]).Invoke(null));
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to load " + file);
				}
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to create a list of SDK importers");
		}
		return result;
	}

	/// <summary>
	/// Returns the real subfolders plus the targets of the *.bsplink files in dir. A link's trimmed
	/// text is added when it names an existing folder; links that cannot be read or point nowhere
	/// are skipped. WriteBspLinkFile creates these files.
	/// </summary>
	static List<string> EnumerateSubdirsOrLinks(string dir)
	{
		var result = Directory.GetDirectories(dir).ToList();
		foreach(var fn in Directory.GetFiles(dir, "*.bsplink"))
		{
			try
			{
				var dest = File.ReadAllText(fn).Trim();
				if (Directory.Exists(dest))
					result.Add(dest);
			}
			catch
			{
			}
		}
		return result;
	}

	public static bool IsMultiVersionDirectory(string dir) => IsEnabled && File.Exists(Path.Combine(dir, MultipleVersionsMarkerFile));

	/// <summary>
	/// Rebuilds the BSP groups. Under &lt;dir&gt;\EmbeddedBSPs, each folder name becomes a group
	/// key. Each entry in that folder loads as one BSP, unless it carries the multi-version marker;
	/// then each of its own subfolders loads with a shared MultiVersionContext. Groups that loaded
	/// nothing are not stored.
	/// </summary>
	private void RefreshLocalBSPsFromBSPTree(string dir)
	{
		var embedded = Path.Combine(dir, EmbeddedBSPs);
		m_EmbeddedBSPsByBase.Clear();
		if (Directory.Exists(embedded))
		{
			foreach (var d in Directory.GetDirectories(embedded))
			{
				List<ExtendedBSPSummary> list = new List<ExtendedBSPSummary>();
				var toolchain = Path.GetFileName(d);
				foreach (var subd in EnumerateSubdirsOrLinks(d))
				{
					if (IsMultiVersionDirectory(subd))
					{
						var ctx = new MultiVersionContext { Directory = subd };
						foreach(var subsubdir in EnumerateSubdirsOrLinks(subd))
							TryLoadEmbeddedBSP(subsubdir, list, ctx);
					}
					else
						TryLoadEmbeddedBSP(subd, list, null);
				}
				if (list.Count > 0)
				{
					// Sorting by ID, then by ascending version, keeps the load order stable. It
					// also makes the generated props and CMake files end each ID with its newest
					// version.
					list.Sort(new BspVersionComparer());
					m_EmbeddedBSPsByBase[toolchain] = list;
				}
			}
		}
		//Now check for user-imported BSPs:

		using (var rk = Microsoft.Win32.Registry.CurrentUser?.OpenSubKey(@"SOFTWARE\Dravidor\VisualGDB\ImportedBSPs"))
		{
			// Imported BSPs come from the registry: each subkey is a group key, and each value
			// maps a BSP ID to a folder. They are appended after the sort, so they follow the
			// embedded ones unsorted. Their group is created even if none of its values loads.
			if (rk != null)
			{
				foreach (var target in rk.GetSubKeyNames())
				{
					try
					{
						using (var bspKey = rk.OpenSubKey(target))
						{
							if (bspKey != null)
							{
								Diagnostics2.Log.Info($"Loading imported BSPs for {bspKey}...");
								var list = m_EmbeddedBSPsByBase.GetOrInsertNew(target);
								foreach (var name in bspKey.GetValueNames())
								{
									try
									{
										var dir2 = bspKey.GetValue(name) as string;
										if(string.IsNullOrEmpty(dir2) || !Directory.Exists(dir2))
										{
											Diagnostics2.Log.Info($"Invalid/empty imported SDK location for {name}: {dir2}");
											continue;
										}

										var loaded = LoadedBSP.Load(new BSPSummary(dir2), null);
										if(loaded != null)
										{
											Diagnostics2.Log.Info($"Loaded imported BSP for {target} from {dir2}");
											// ImportedTag records the registry value name and the
											// target subkey. The summary has no multi-version
											// context, so FindBsp matches it whatever version is
											// requested.
											list.Add(new ExtendedBSPSummary(loaded, null) { ImportedTag = new ImportedBSPTag { ID = name, Target = target } });
										}
										else
											Diagnostics2.Log.Info($"Empty imported BSP for {target} in {dir2}");
									}
									catch (Exception ex)
									{
										Diagnostics2.Log.Error(ex, "failed to load imported BSP: " + name);
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "failed to enumerate imported BSPs");
					}
				}

			}
		}
	}

	/// <summary>
	/// Adds a summary only when the folder loads to a non-null BSP. Exceptions are logged with the
	/// folder and do not stop the scan.
	/// </summary>
	private static void TryLoadEmbeddedBSP(string subd, List<ExtendedBSPSummary> list, MultiVersionContext ctx)
	{
		try
		{
			var bsp = LoadedBSP.Load(new BSPSummary(subd), null);
			if (bsp != null)
				list.Add(new ExtendedBSPSummary(bsp, ctx));
		}catch(Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to load BSP from " + subd);
		}
	}

	/// <summary>
	/// Builds &lt;SdkBase&gt;\EmbeddedBSPs\&lt;target&gt;\&lt;packageID&gt; and appends the version
	/// only when that folder already carries the multi-version marker and ignoreMultipleVersions is
	/// false. Example: target T, ID P and version 1.2 with the marker present gives ...\T\P\1.2;
	/// without the marker, ...\T\P.
	/// </summary>
	public string ComputeInstallPath(string targetSubdirectory, string packageID, string version, bool ignoreMultipleVersions = false)
	{
		string path = NativePath.CombineAll(new string[] { SdkBaseDirectory, EmbeddedBSPs, targetSubdirectory, packageID });
		if (!ignoreMultipleVersions && IsMultiVersionDirectory(path))
			path = NativePath.CombineAll(path, version);
		return path;
	}

	/// <summary>
	/// This and the two wrappers below map their objects' target folder, ID and version fields onto
	/// ComputeInstallPath.
	/// </summary>
	public string GetInstallPath(LoadedBSP bsp, bool ignoreMultipleVersions = false)
	{
		return ComputeInstallPath(bsp.BSP.GNUTargetID, bsp.BSP.PackageID, bsp.BSP.PackageVersion, ignoreMultipleVersions);
	}

	public string GetDownloadPath(DownloadablePackage package, bool ignoreMultipleVersions = false)
	{
		return ComputeInstallPath(package.InstallSubdirectory, package.PackageID, package.PackageVersion, ignoreMultipleVersions);
	}

	public string GetAdvancedPackagePath(BSPEngine.AdvancedPackages.AdvancedPackageSummary package, bool ignoreMultipleVersions = false)
	{
		return ComputeInstallPath(package.InstallationSubfolder, package.ID, package.Version, ignoreMultipleVersions);
	}

	/// <summary>
	/// The link file sits beside the package folder, at the path computed without a version, named
	/// &lt;packageID&gt;.bsplink, and EnumerateSubdirsOrLinks picks it up on the next scan. A null
	/// target deletes any existing link; otherwise the parent folder is created and the target path
	/// becomes the file's whole content.
	/// </summary>
	public void WriteBspLinkFile(LoadedBSP bsp, string targetDirectory)
	{
		string linkFile = GetInstallPath(bsp, true) + ".bsplink";
		if (targetDirectory == null)
		{
			if (File.Exists(linkFile))
				File.Delete(linkFile);
		}
		else
		{
			Directory.CreateDirectory(Path.GetDirectoryName(linkFile));
			File.WriteAllText(linkFile, targetDirectory);
		}
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Works on env.Clone(), or on a new object when env is null, and hands the result back through
	/// ref. In test-framework-only mode only TESTFW_BASE is set, to the default WSL distribution's
	/// Linux form of the folder. Otherwise EFP_BASE, TESTFW_BASE and TESTFW_BASE_LOCAL are set with
	/// forward slashes, with EFP_BASE taken from AppHost.FrameworkCatalog.
	/// </summary>
	public static void AppendEnvironmentRecords(ref ModifiedEnvirionment env, bool testFrameworkOnly)
	{
		if (env == null)
			env = new ModifiedEnvirionment();
		else
			env = env.Clone();

		if (testFrameworkOnly)
		{
			env.Records.Add(new ModifiedEnvirionment.Record("TESTFW_BASE", AppHost.WslDistributions.GetDefault().WindowsToLinuxPath(AppHost.TestFrameworksDirectory)));
			return;
		}

		env.Records.Add(new ModifiedEnvirionment.Record("EFP_BASE", AppHost.FrameworkCatalog.Directories.EFPBase.WithForwardSlashes()));
		env.Records.Add(new ModifiedEnvirionment.Record("TESTFW_BASE", AppHost.TestFrameworksDirectory.WithForwardSlashes()));
		env.Records.Add(new ModifiedEnvirionment.Record("TESTFW_BASE_LOCAL", AppHost.TestFrameworksDirectory.WithForwardSlashes()));
	}

	/// <summary>
	/// Reads the tool and SDK folders from the shared settings; UpdateDirectories writes both and
	/// saves the settings at once.
	/// </summary>
	private class EspressifPathProvider : LocationSettings
	{
		public string BaseDirectory => AppHost.ActionRunner.Settings.Common.Tools.EspressifToolsDirectory;

		public string CheckoutRootDirectory => AppHost.ActionRunner.Settings.Common.Tools.EspressifSDKDirectory;

		public void UpdateDirectories(string toolsDirectory, string sdkRootDirectory)
		{
			AppHost.ActionRunner.Settings.Common.Tools.EspressifToolsDirectory = toolsDirectory;
			AppHost.ActionRunner.Settings.Common.Tools.EspressifSDKDirectory = sdkRootDirectory;
			AppHost.ActionRunner.Settings.Save();
		}
	}

	/// <summary>
	/// Orders summaries by ID, then by ascending version through VersionComparer, so positions
	/// within each ID run from oldest to newest.
	/// </summary>
	class BspVersionComparer : IComparer<ExtendedBSPSummary>
	{
		public int Compare(ExtendedBSPSummary x, ExtendedBSPSummary y)
		{
			if (x.ID != y.ID)
				return x.ID.CompareTo(y.ID);
			return VersionComparer.Compare(x.Version, y.Version, false);
		}
	}

	/// <summary>
	/// Applies the same ordering to loaded BSPs, using the package ID and version of their BSP
	/// objects.
	/// </summary>
	public class LoadedBspComparer : IComparer<LoadedBSP>
	{
		public int Compare(LoadedBSP a, LoadedBSP b)
		{
			if (a.BSP.PackageID != b.BSP.PackageID)
				return a.BSP.PackageID.CompareTo(b.BSP.PackageID);
			return VersionComparer.Compare(a.BSP.PackageVersion, b.BSP.PackageVersion, false);
		}
	}
}
