/*
 * Tests tool package handling against local files only. A zipped release reached by a file URL is
 * downloaded and unpacked through the process-wide action runner, and the tools that only one SDK
 * uses are found for removal. SDK checkouts and an IDF build environment are read from folders the
 * tests create. Each test instance works in its own temp folder, removed in Dispose. Stub hosts,
 * SDKs and rule holders supply only the values these calls read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dravidor.GUI.Portable.Services;
using Xunit;
using ZalmeZa.Commands;
using ZalmeZa.REST;

/// <summary>
/// The vendor tool download layer: tool releases that an SDK needs, installed from their download
/// (a local file URL here) through the action runner.
/// </summary>
// These tests set the process-wide action runner and data folder, so they do not run side by side.
[Collection("AppHost")]
public class VendorToolTests : IDisposable
{
	/// <summary>
	/// A new GUID per instance keeps test folders apart, and the constructor creates it so tests
	/// can write into it at once.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "bsp-tools-" + Guid.NewGuid().ToString("N"));

	public VendorToolTests()
	{
		Directory.CreateDirectory(_Dir);
	}

	public void Dispose()
	{
		Directory.Delete(_Dir, true);
	}

	/// <summary>
	/// Collects runner output; the lock guards the list in case lines arrive from more than one
	/// thread.
	/// </summary>
	class Sink : ILineSink
	{
		public readonly List<string> Lines = new List<string>();
		public void WriteMessage(string line) { lock (Lines) Lines.Add(line); }
		public void OnFinished() { }
	}

	/// <summary>
	/// Extraction host stub: downloads go through AppHost.Downloader with one thread, while logging
	/// and environment changes are ignored.
	/// </summary>
	class Host : IExtractionHost
	{
		public FileDownloader Downloader => AppHost.Downloader;
		public int DownloadThreadLimit => 1;
		public string ExtractorDirectory => null;
		public void LogException(Exception exception, string context) { }
		public void AdjustBuildCommandEnvironment(BuildCommand command, ref ModifiedEnvirionment.Record[] environment) { }
		public PortableGUIService GUIService => null;
	}

	/// <summary>
	/// Package for tool hello, installing under _Dir/hello, with one 1.0 asset whose download URL
	/// is the zip's file URI; each call builds a fresh instance.
	/// </summary>
	BuildToolItem Package(string zip) => ReleasePackage.Create(new Host(), new RepoRef("tool", "hello"), Path.Combine(_Dir, "hello"), Path.Combine(_Dir, "dist"),
		new[] { new ReleaseAssetInfo("1.0", new GithubRelease.Asset { name = "hello-1.0.zip", browser_download_url = new Uri(zip).AbsoluteUri }) }, null, true);

	[Fact]
	public void MissingToolIsDownloadedAndInstalled()
	{
		string zip = Path.Combine(_Dir, "hello-1.0.zip");
		// The archive holds one top-level folder, hello-1.0. After install the file is at
		// hello/1.0/bin/hello.txt, so that folder level is stripped.
		using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
		using (var writer = new StreamWriter(archive.CreateEntry("hello-1.0/bin/hello.txt").Open()))
			writer.Write("hello");

		var sink = new Sink();
		var previous = AppHost.ActionRunner;
		// The console runner sends progress lines to the sink; finally restores the previous
		// runner so AppHost is left as it was for other tests.
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(sink, null);
		try
		{
			// As CommonOperations.InstallPackagesWithGUI runs it (PortableGUIService needs WPF).
			var asset = PackageHelpers.FilterNotInstalled(new[] { Package(zip) }).Single().Installs[0].GetAsset();
			Assert.True(AppHost.ActionRunner.RunItemized<bool>(r => asset.Installer(new ProgressContext(r, asset.ProgressItems.ToList())), "Installing", null));
		}
		finally
		{
			AppHost.ActionRunner = previous;
		}

		string installed = Path.Combine(_Dir, "hello", "1.0");
		Assert.Equal("hello", File.ReadAllText(Path.Combine(installed, "bin", "hello.txt")));
		Assert.Equal(installed, Package(zip).GetInstalledVersion().InstallPath);
		// Once installed, a fresh package for the same zip is filtered out.
		Assert.Empty(PackageHelpers.FilterNotInstalled(new[] { Package(zip) }));
	}

	/// <summary>
	/// SDK stub whose DisplayName is its folder; GetItems returns the given tools whatever the
	/// flag.
	/// </summary>
	class Sdk : IGuiServiceClient
	{
		public string DisplayName { get; set; }
		public BuildToolItem[] Tools;
		public string Description => null;
		public string Identifier => null;
		public void Attach(PortableGUIService service) { }
		public void Detach(PortableGUIService service) { }
		public BuildToolItem[] GetItems(bool flag) => Tools;
	}

	/// <summary>
	/// Manager stub that returns the fixed SDK list; every other member returns null or false.
	/// </summary>
	class Manager : BuildCommand
	{
		public IGuiServiceClient[] Sdks;
		public IGuiServiceClient[] GetAllSDKs() => Sdks;
		public OverviewInfo Configuration => null;
		public UiDispatcher GUIService => null;
		public SearchLocation[] ToolSearchLocations => null;
		public ListingEntry[] GetAllTools() => null;
		public string ImportSDKFromLocalFolder() => null;
		public string BrowseForOnlineSDK() => null;
		public bool ConfigureToolSearchLocations(PortableGUIService gui) => false;
		public bool IsDirectlyKnownVendorToolDirectory(string directory) => false;
	}

	/// <summary>
	/// Creates root/name/version on disk and returns a package for that version with no download
	/// items.
	/// </summary>
	BuildToolItem InstalledTool(string root, string name, string version)
	{
		Directory.CreateDirectory(Path.Combine(root, name, version));
		return new ReleasePackage(new Host(), new RepoRef("tool", name), Path.Combine(root, name), new DownloadItem[0], version);
	}

	[Fact]
	public void DeletingAnSdkOffersOnlyToolsNoOtherSdkUses()
	{
		string tools = Path.Combine(_Dir, "tools"), sdk1Dir = Path.Combine(_Dir, "sdk1");
		var shared = InstalledTool(tools, "cmake", "3.28");
		var own = InstalledTool(tools, "ninja", "1.12");
		var inside = InstalledTool(sdk1Dir, "examples", "1.0");
		var sdk1 = new Sdk { DisplayName = sdk1Dir, Tools = new[] { shared, own, inside } };
		var sdk2 = new Sdk { DisplayName = Path.Combine(_Dir, "sdk2"), Tools = new[] { shared } };

		// cmake is also used by sdk2, and examples sits inside sdk1Dir. Neither is returned,
		// leaving ninja's version folder as the only result.
		var obsolete = PackageHelpers.GetObsoleteNames(sdk1, new Manager { Sdks = new IGuiServiceClient[] { sdk1, sdk2 } });

		Assert.Equal(new[] { Path.Combine(tools, "ninja", "1.12") }, obsolete);
	}

	class Locations : LocationSettings
	{
		public string BaseDirectory { get; set; }
		public string CheckoutRootDirectory { get; set; }
		public void UpdateDirectories(string toolsDirectory, string sdkRootDirectory) { BaseDirectory = toolsDirectory; CheckoutRootDirectory = sdkRootDirectory; }
	}

	/// <summary>
	/// Rules with fixed python and git tool versions and expressions that read major, minor and
	/// patch from tools/cmake/version.cmake. IDFVersionEnv captures the major.minor prefix of a
	/// version.
	/// </summary>
	class Rules : IValueHolder<VendorSDKManager.ESPIDF.ESPIDFRules>
	{
		public VendorSDKManager.ESPIDF.ESPIDFRules Value { get; } = new VendorSDKManager.ESPIDF.ESPIDFRules
		{
			Tools = new[]
			{
				new VendorSDKManager.ESPIDF.ESPIDFRules.ESPIDFTool { Type = "idf-python", Versions = new[] { new VendorSDKManager.ESPIDF.ESPIDFRules.ESPIDFToolVersion { Version = "3.11.2" } } },
				new VendorSDKManager.ESPIDF.ESPIDFRules.ESPIDFTool { Type = "idf-git", Versions = new[] { new VendorSDKManager.ESPIDF.ESPIDFRules.ESPIDFToolVersion { Version = "2.39.2" } } },
			},
			RelativeGitPath = "cmd/git.exe",
			IDFVersionEnv = new MeldeTia.SerializableRegex(@"^(\d+\.\d+)"),
			VersionDetection = new VendorSDKManager.ESPIDF.SDKVersionDetector
			{
				RelativePaths = new[] { "tools/cmake/version.cmake" },
				ComponentExpressions = new[] { new MeldeTia.SerializableRegex(@"IDF_VERSION_MAJOR (\d+)"), new MeldeTia.SerializableRegex(@"IDF_VERSION_MINOR (\d+)"), new MeldeTia.SerializableRegex(@"IDF_VERSION_PATCH (\d+)") },
			},
		};
	}

	/// <summary>
	/// Writes a version.cmake that gives version 5.&lt;minor&gt;.2 to the rules' expressions.
	/// </summary>
	string IdfCheckout(string dir, int minor)
	{
		Directory.CreateDirectory(Path.Combine(dir, "tools", "cmake"));
		File.WriteAllText(Path.Combine(dir, "tools", "cmake", "version.cmake"), $"set(IDF_VERSION_MAJOR 5)\nset(IDF_VERSION_MINOR {minor})\nset(IDF_VERSION_PATCH 2)\n");
		return dir;
	}

	[Fact]
	public void RegisteredIdfCheckoutIsListedWithItsVersion()
	{
		var locations = new Locations { BaseDirectory = Path.Combine(_Dir, ".espressif"), CheckoutRootDirectory = Path.Combine(_Dir, "esp") };
		Directory.CreateDirectory(locations.BaseDirectory);
		File.WriteAllText(Path.Combine(locations.BaseDirectory, EspIdfLocations.IdfJsonFileName), "{}");
		// This checkout lies under CheckoutRootDirectory and is listed without registration;
		// my-idf in the work folder is known only through RegisterInstallation.
		IdfCheckout(Path.Combine(_Dir, "esp", "v5.3", "esp-idf"), 3);
		string local = IdfCheckout(Path.Combine(_Dir, "work", "my-idf"), 1);
		var mgr = new EspIdfLocations(new Host(), locations, new Rules());

		mgr.RegisterInstallation("esp-idf-", local);
		// Registering the same path twice still lists it once.
		mgr.RegisterInstallation("esp-idf-", local);

		var sdks = mgr.GetAllSDKs();
		Assert.Equal(new[] { Path.Combine(_Dir, "esp", "v5.3", "esp-idf"), local }, sdks.Select(s => s.DisplayName).ToArray());
		// Descriptions are the versions read from each checkout: minor 3 gives 5.3.2 and minor 1
		// gives 5.1.2.
		Assert.Equal(new[] { "5.3.2", "5.1.2" }, sdks.Select(s => s.Description).ToArray());
	}

	class PicoBase : BaseDirectorySetting
	{
		public string BaseDirectory { get; set; }
	}

	/// <summary>
	/// Only major and minor are read from pico_sdk_version.cmake, so Pico versions have two parts.
	/// </summary>
	class PicoRules : IValueHolder<VendorSDKManager.Backend.PicoSDK.PicoSDKRulesBase>
	{
		public VendorSDKManager.Backend.PicoSDK.PicoSDKRulesBase Value { get; } = new VendorSDKManager.Backend.PicoSDK.PicoSDKRulesBase
		{
			VersionDetection = new VendorSDKManager.ESPIDF.SDKVersionDetector
			{
				RelativePaths = new[] { "pico_sdk_version.cmake" },
				ComponentExpressions = new[] { new MeldeTia.SerializableRegex(@"PICO_SDK_VERSION_MAJOR (\d+)"), new MeldeTia.SerializableRegex(@"PICO_SDK_VERSION_MINOR (\d+)") },
			},
		};
	}

	string PicoSdk(string dir, int minor)
	{
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "pico_sdk_version.cmake"), $"set(PICO_SDK_VERSION_MAJOR 2)\nset(PICO_SDK_VERSION_MINOR {minor})\n");
		return dir;
	}

	[Fact]
	public void PicoSdksInTheBaseDirectoryAndLinkedOnesAreListed()
	{
		string baseDir = Path.Combine(_Dir, ".pico-sdk");
		string own = PicoSdk(Path.Combine(baseDir, "sdk", "2.1"), 1);
		string elsewhere = PicoSdk(Path.Combine(_Dir, "work", "pico-sdk"), 0);
		// The .sdklink file holds the path of an SDK kept outside the base directory; it is listed
		// after the 2.1 folder, with the version read from its target, 2.0.
		File.WriteAllText(Path.Combine(baseDir, "sdk", "2.0.sdklink"), elsewhere);
		// A version folder under ninja is listed as a tool, not as an SDK.
		Directory.CreateDirectory(Path.Combine(baseDir, "ninja", "1.12.1"));
		var mgr = new ToolchainBase(new Host(), new PicoBase { BaseDirectory = baseDir }, new PicoRules());

		var sdks = mgr.GetAllSDKs();

		Assert.Equal(new[] { own, elsewhere }, sdks.Select(s => s.DisplayName).ToArray());
		Assert.Equal(new[] { "2.1", "2.0" }, sdks.Select(s => s.Description).ToArray());
		Assert.Equal(new[] { "ninja 1.12.1" }, mgr.GetAllTools().Select(t => t.Repo.Name + " " + t.Version).ToArray());
	}

	[Fact]
	public void IdfCheckoutBuildsWithItsToolsPythonEnvironmentAndGit()
	{
		string baseDir = Path.Combine(_Dir, ".espressif");
		var mgr = new EspIdfLocations(new Host(), new Locations { BaseDirectory = baseDir, CheckoutRootDirectory = Path.Combine(_Dir, "esp") }, new Rules());
		string idf = IdfCheckout(Path.Combine(_Dir, "esp", "v5.1", "esp-idf"), 1);
		// tools.json declares one tool with a bin export path and an XTENSA_HOME value built from
		// ${TOOL_PATH}. Its recommended version, esp-13.2.0, is created under base/tools.
		File.WriteAllText(Path.Combine(idf, "tools", "tools.json"), @"{ ""tools"": [ { ""name"": ""xtensa-esp-elf"", ""install"": ""always"",
			""export_paths"": [ [ ""xtensa-esp-elf"", ""bin"" ] ], ""export_vars"": { ""XTENSA_HOME"": ""${TOOL_PATH}/xtensa-esp-elf"" },
			""versions"": [ { ""name"": ""esp-13.2.0"", ""status"": ""recommended"" } ] } ] }");
		string tool = Path.Combine(baseDir, "tools", "xtensa-esp-elf", "esp-13.2.0");
		Directory.CreateDirectory(Path.Combine(tool, "xtensa-esp-elf", "bin"));

		var env = ((EspIdfLocations.IdfCheckout)mgr.GetAllSDKs().Single()).BuildEnvironment();

		var vars = env.Variables.Records.ToDictionary(r => r.VariableName, r => r.Value);
		// The environment folder name joins the IDF major.minor, 5.1, with python's major.minor
		// from the rules, 3.11 taken from 3.11.2.
		string pythonEnv = Path.Combine(baseDir, "python_env", "idf5.1_py3.11_env");
		Assert.Equal(idf, vars["IDF_PATH"]);
		Assert.Equal(Path.Combine(baseDir, "tools", "idf-python", "3.11.2"), vars["IDF_PYTHON_DIR"]);
		Assert.Equal(pythonEnv, vars["IDF_PYTHON_ENV_PATH"]);
		Assert.Equal("5.1", vars["ESP_IDF_VERSION"]);
		// ${TOOL_PATH} becomes the tool's version folder, and the rest of the value keeps its
		// forward slash.
		Assert.Equal(tool + "/xtensa-esp-elf", vars["XTENSA_HOME"]);
		// Git's folder is the directory part of RelativeGitPath joined to the idf-git 2.39.2
		// folder, that is, its cmd folder.
		string gitDir = Path.GetDirectoryName(Path.Combine(Path.Combine(baseDir, "tools", "idf-git", "2.39.2"), "cmd/git.exe"));
		// PATH additions come in order: the tool's export path, the python environment's Scripts
		// folder, then git.
		Assert.Equal(new[] { Path.Combine(tool, "xtensa-esp-elf" + Path.DirectorySeparatorChar + "bin"), pythonEnv + "/Scripts", gitDir }, env.AdditionalPaths.ToArray());
		Assert.Equal(new[] { "ESP_PLATFORM=1", "CCACHE_ENABLE=0" }, env.AdditionalParameters.Records.Select(r => r.VariableName + "=" + r.Value).ToArray());
	}
}
