/*
 * Builds a small workspace on disk and scans it with VitisWorkspaceScanner: an application project
 * with its .cproject configurations, a system project that maps the app to a domain, and a
 * platform description. The tests check the parsed apps, systems and platforms, and how a
 * configuration filter picks the active configuration. They also check that platform metadata and
 * a BSP makefile add include paths and a toolchain, and that a broken project is logged and
 * skipped. Each instance writes under a fresh temp folder that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using Xunit;

/// <summary>
/// The Vitis workspace scanner: a workspace folder with an application, a system project and a
/// platform read into its projects, configurations and domains.
/// </summary>
public class VitisWorkspaceTests : IDisposable
{
	/// <summary>
	/// A GUID folder per instance; Write creates it on first use.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "vitis-ws-" + Guid.NewGuid().ToString("N"));

	public void Dispose()
	{
		Directory.Delete(_Dir, true);
	}

	/// <summary>
	/// Collects scanner messages; the broken-project test searches them for the failure line.
	/// </summary>
	class Sink : ILineSink
	{
		public readonly List<string> Lines = new List<string>();
		public void WriteMessage(string line) { lock (Lines) Lines.Add(line); }
		public void OnFinished() { }
	}

	// Picks the Release configurations, as the IDE's build configuration does.
	class ReleaseFilter : IBuildConfigurationSource
	{
		/// <summary>
		/// App configurations match by the parent class from the .cproject, one ending in .release;
		/// systems match by configuration name.
		/// </summary>
		public bool MatchesAppConfiguration(ParsedVitisWorkspace.ParsedAppConfiguration cfg) => cfg.Class.EndsWith(".release");
		public bool MatchesSystemConfiguration(ParsedVitisWorkspace.ParsedSystemConfiguration cfg) => cfg.Name == "Release";
	}

	void Write(string relativePath, string text)
	{
		var path = Path.Combine(_Dir, relativePath);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
	}

	/// <summary>
	/// One .cproject configuration. name sets the build folder under hello, kind picks the parent
	/// class the filter reads, and define is the only macro. Includes, the elf extension and the
	/// linker script are the same for both.
	/// </summary>
	static string CConfiguration(string name, string kind, string define) =>
		"<cconfiguration><storageModule moduleId='cdtBuildSystem'><configuration artifactName='${ProjName}' artifactExtension='elf' name='" + name + "' parent='xilinx.gnu.armv7.exe." + kind + "'>" +
		"<folderInfo name='/'><toolChain><builder buildPath='${workspace_loc:/hello}/" + name + "'/>" +
		"<option superClass='xilinx.gnu.compiler.dircategory.includes'><listOptionValue value='&quot;${workspace_loc:/hello/src}&quot;'/></option>" +
		"<option superClass='xilinx.gnu.compiler.symbols.defined'><listOptionValue value='" + define + "'/></option>" +
		"<option superClass='xilinx.gnu.c.linker.option.lscript' value='../src/lscript.ld'/>" +
		"</toolChain></folderInfo></configuration></storageModule></cconfiguration>";

	void MakeWorkspace()
	{
		// The platform path is relative to the project folder, and the scan makes it absolute.
		Write("hello/hello.prj", "<project name='hello' cpu='ps7_cortexa9_0' os='standalone' isStaticLib='false' systemProject='hello_system' platform='../plat/export/plat/plat.xpfm' location='" + _Dir + "/hello'/>");
		Write("hello/src/main.c", "int main() { return 0; }");
		Write("hello/src/main.h", "");
		Write("hello/src/lscript.ld", "");
		Write("hello/.cproject", "<cproject><storageModule moduleId='org.eclipse.cdt.core.settings'>" +
			CConfiguration("Debug", "debug", "DEBUG=1") + CConfiguration("Release", "release", "NDEBUG") + "</storageModule></cproject>");

		// The system project names the platform by absolute path and maps hello to
		// standalone_domain in both configurations.
		Write("hello_system/hello_system.sprj", "<project name='hello_system' platform='" + _Dir + "/plat/export/plat/plat.xpfm' sysConfig='plat'>" +
			"<configuration name='Debug'><configBuildOptions><applications name='hello' appBuildConfig='Debug' domainName='standalone_domain'/></configBuildOptions></configuration>" +
			"<configuration name='Release'><configBuildOptions><applications name='hello' appBuildConfig='Release' domainName='standalone_domain'/></configBuildOptions></configuration></project>");

		// In this JSON, <platformDir> in the hand-off path stands for the plat folder, and the one
		// domain runs on the app's CPU.
		Write("plat/platform.spr", "{\"platformName\": \"plat\", \"deviceType\": \"zynq\", \"platIntHandOff\": \"<platformDir>/hw/design.xsa\", " +
			"\"systems\": [{\"domains\": [{\"domainName\": \"standalone_domain\", \"processors\": \"ps7_cortexa9_0\", \"os\": \"standalone\", \"domType\": \"mssDomain\", \"arch\": \"32-bit\"}]}]}");
		Write("plat/hw/design.xsa", "");
	}

	[Fact]
	public void ScanReadsAppsSystemsAndPlatforms()
	{
		MakeWorkspace();
		var sink = new Sink();

		var ws = new VitisWorkspaceScanner(_Dir, null, sink, new ReleaseFilter()).Scan();

		var app = Assert.Single(ws.Apps);
		Assert.Equal("hello", app.Name);
		Assert.Equal("ps7_cortexa9_0", app.CPU);
		Assert.Equal(Path.GetFullPath(Path.Combine(_Dir, "plat/export/plat/plat.xpfm")), app.Platform);
		// Only main.c is listed as a source, though main.h and lscript.ld are also in src.
		Assert.Equal(new[] { "main.c" }, app.SourceFiles.Subfolders.Single().Files);
		Assert.Equal(2, app.Configurations.Count);

		var release = app.ActiveConfiguration;
		Assert.Equal("Release", release.Name);
		Assert.Equal("hello.elf", release.OutputName);
		// ${workspace_loc:/hello} expands to the project folder, and the rest keeps its forward
		// slash, giving <dir>/hello/Release.
		Assert.Equal(Path.Combine(_Dir, "hello") + "/Release", release.BuildSubdirectory);
		// The include value loses its quotes, and its workspace reference expands the same way.
		Assert.Equal(new[] { Path.Combine(_Dir, "hello") + "/src" }, release.IncludeDirectories);
		Assert.Equal(new[] { "NDEBUG" }, release.PreprocessorMacros);
		// ../src/lscript.ld is taken from the build folder: hello/Release/../src gives
		// hello/src/lscript.ld.
		Assert.Equal(Path.Combine(_Dir, "hello/src/lscript.ld"), app.LinkerScript);
		// The app's target (what a debug session loads) is the ELF of the active configuration.
		Assert.Equal(Path.Combine(release.BuildSubdirectory, "hello.elf"), app.FullPath);

		var system = Assert.Single(ws.Systems);
		Assert.Equal("Release", system.ActiveConfiguration.Name);
		Assert.Equal("standalone_domain", system.ActiveConfiguration.AppMappings.Single().DomainName);

		var platform = Assert.Single(ws.Platforms);
		Assert.Equal("plat", platform.Name);
		Assert.Equal(Path.Combine(_Dir, "plat") + "/hw/design.xsa", platform.XSAFile);
		var group = Assert.Single(platform.DomainGroups);
		Assert.Equal("ps7_cortexa9_0", group.CPUName);
		var domain = Assert.Single(group.Domains);
		Assert.Equal("standalone", domain.OS);
		// This workspace has no BSP makefile, so the domain has no BSP.
		Assert.Null(domain.BSP);

		// The application and the system name the platform's exported .xpfm file.
		Assert.Same(platform, ws.TryLookupPlatformForApp(app));
		Assert.Same(platform, ws.TryLookupPlatformForSystem(system));
	}

	[Fact]
	public void PlatformMetadataGivesTheBspIncludeDirectory()
	{
		MakeWorkspace();
		const string sdx = " xmlns:sdx='http://www.xilinx.com/sdx'";
		// The .xpfm points to a software description in sw and a hardware file in hw, both
		// relative to the .xpfm folder.
		Write("plat/export/plat/plat.xpfm", "<sdx:platform" + sdx + "><sdx:softwarePlatforms><sdx:softwarePlatform sdx:path='sw' sdx:name='plat.spfm'/></sdx:softwarePlatforms>" +
			"<sdx:hardwarePlatforms><sdx:hardwarePlatform sdx:path='hw' sdx:name='plat.xsa'/></sdx:hardwarePlatforms></sdx:platform>");
		Write("plat/export/plat/sw/plat.spfm", "<sdx:platform" + sdx + "><sdx:systemConfigurations sdx:defaultConfiguration='plat'>" +
			"<sdx:configuration sdx:name='plat' sdx:defaultProcessorGroup='standalone_domain'>" +
			"<sdx:processorGroup sdx:name='standalone_domain' sdx:cpuInstance='ps7_cortexa9_0' sdx:cpuType='cortex-a9'>" +
			"<sdx:os sdx:name='standalone' sdx:bspIncludePaths='standalone_domain/bspinclude/include'/></sdx:processorGroup></sdx:configuration></sdx:systemConfigurations></sdx:platform>");
		// Only Debug is written, with its include replaced by a resolvePlatformFile reference, so
		// Debug is the active configuration here.
		Write("hello/.cproject", "<cproject><storageModule moduleId='org.eclipse.cdt.core.settings'>" +
			CConfiguration("Debug", "debug", "DEBUG=1").Replace("${workspace_loc:/hello/src}", "${resolvePlatformFile:project=hello,fileType=bspInclude}") + "</storageModule></cproject>");

		var ws = new VitisWorkspaceScanner(_Dir, null, new Sink(), null).Scan();

		var metadata = Assert.Single(ws.ExternalPlatforms);
		Assert.EndsWith("plat.xsa", Assert.Single(metadata.HardwareConfigurations).XSAFile);
		var include = Assert.Single(ws.Apps[0].ActiveConfiguration.IncludeDirectories);
		// The bspInclude reference resolves to the exported platform's sw folder plus the
		// processor group's bspIncludePaths.
		Assert.Equal(Path.GetFullPath(Path.Combine(_Dir, "plat/export/plat/sw/standalone_domain/bspinclude/include")), Path.GetFullPath(include));
	}

	[Fact]
	public void BrokenProjectIsSkippedAndTheScanGoesOn()
	{
		MakeWorkspace();
		// An application without its src folder.
		Write("broken/broken.prj", "<project name='broken'/>");
		var sink = new Sink();

		var ws = new VitisWorkspaceScanner(_Dir, null, sink, null).Scan();

		Assert.Equal("hello", Assert.Single(ws.Apps).Name);
		// The failure message begins with the broken project's folder path.
		Assert.Contains(sink.Lines, l => l.StartsWith("Failed to parse " + Path.Combine(_Dir, "broken")));
		// With no filter the first configuration is active.
		Assert.Equal("Debug", ws.Apps[0].ActiveConfiguration.Name);
		Assert.Equal("Debug", ws.Systems[0].ActiveConfiguration.Name);
	}

	[Fact]
	public void BspMakefileNamesTheToolchainOfTheDomainAndItsApps()
	{
		MakeWorkspace();
		// COMPILER=arm-none-eabi-gcc in the makefile gives the toolchain prefix arm-none-eabi.
		Write("plat/ps7_cortexa9_0/standalone_domain/bsp/Makefile", "PROCESSOR = ps7_cortexa9_0\n\nlibs:\n\t$(MAKE) -C ps7_cortexa9_0/libsrc -s libs \"COMPILER=arm-none-eabi-gcc\" \"ARCHIVER=arm-none-eabi-ar\"\n");
		Write("plat/ps7_cortexa9_0/standalone_domain/bsp/ps7_cortexa9_0/include/xparameters.h", "");
		Directory.CreateDirectory(Path.Combine(_Dir, "plat/ps7_cortexa9_0/standalone_domain/bsp/ps7_cortexa9_0/libsrc"));

		var ws = new VitisWorkspaceScanner(_Dir, null, new Sink(), new ReleaseFilter()).Scan();
		ws.SetupBackLinks();

		var domain = ws.AllDomains.Single();
		Assert.Equal("arm-none-eabi", domain.BSP.ToolchainTarget);
		Assert.True(domain.BSP.IsMissingIncludes);
		Assert.Equal("arm-none-eabi", ws.LookupToolchainForApp(ws.Apps[0]));

		// What building the workspace makes: the domain's BSP library and the app's ELF file.
		var artifacts = ws.GetAllArtifacts(null);
		// With a null argument, the BSP artifact comes first, then the app, whose inputs include
		// its linker script.
		Assert.Equal(new[] { "BSP for standalone_domain", "hello" }, artifacts.Select(a => a.Title));
		Assert.Equal(ws.Apps[0].FullPath, artifacts[1].Path);
		Assert.Contains(Path.Combine(_Dir, "hello/src/lscript.ld"), artifacts[1].Inputs);
	}
}
