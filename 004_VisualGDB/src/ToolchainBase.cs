/*
 * Manages a base directory of SDK checkouts and build tools. It lists SDK folders and .sdklink
 * files under the sdk subfolder and tool version folders beside it, and it registers or downloads
 * new SDKs through GUI dialogs. EmbeddedSdkInfo.GetPackagesFor assembles the tool packages for one
 * SDK from GitHub release metadata, from extension data files fetched by DownloadAndCache, and
 * from the rules object in rulesProvider. Release lists and downloaded texts are kept in
 * per-instance dictionaries guarded by locks and mirrored as files under the .dravidor folder.
 * BuildCMakeEnvironment turns installed packages into PATH entries and CMake variables, and Attach
 * writes these into a build.bat for a copied sample project.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.FileFormats;
using ZalmeZa.REST;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using VendorSDKManager.Backend.PicoSDK;
using VendorSDKManager.GUI;
using static VendorSDKManager.GUI.TestProjectSelectionDialog;

/// <summary>
/// Most paths here derive from BaseDirectory, so changing it moves the sdk, toolchain and .dravidor
/// folders together.
/// </summary>
public class ToolchainBase : BuildCommand, SdkLocationSettings
{
	public const string SdkFolderName = "sdk";
	public const string DravidorFolderName = ".dravidor";
	public const string ToolchainFolderName = "toolchain";
	/// <summary>
	/// Owner name given to every tool RepoRef built here; LocateTool and BuildCMakeEnvironment find
	/// packages by matching this owner.
	/// </summary>
	const string ToolKindName = "tool";
	/// <summary>
	/// Suffix of the small text files in the sdk folder that hold the path of an SDK checkout
	/// located elsewhere; LoadSdks scans for *.sdklink.
	/// </summary>
	const string SdkLinkSuffix = ".sdklink";
	public const string ArmToolchainLabel = "toolchain (ARM)";
	public const string RiscVToolchainLabel = "toolchain (RISC-V)";
	/// <summary>
	/// Passed as the platform by Attach for RISC-V boards; BuildCMakeEnvironment treats any
	/// platform containing riscv as RISC-V.
	/// </summary>
	public const string RiscVBoardId = "rp2350-riscv";

	readonly BaseDirectorySetting settings;
	public readonly IValueHolder<PicoSDKRulesBase> rulesProvider;
	/// <summary>
	/// Filled lazily by InstalledSdks; ImportSDKFromLocalFolder and DownloadSdk set it to null so
	/// that the next read rescans the disk.
	/// </summary>
	EmbeddedSdkInfo[] cachedSdks;
	readonly GitHubClient githubClient;
	readonly IExtractionHost host;
	/// <summary>
	/// Set once the AllReleases.json bulk load has been attempted, so LoadOldReleases runs at most
	/// once per instance, even when it fails.
	/// </summary>
	bool cachedReleaseLoaded;

	public string DefaultBaseDirectory => Path.Combine(PathUtil.UserProfilePath, ".pico-sdk");

	/// <summary>
	/// The location setup dialog resets the base directory to this one.
	/// </summary>
	public string SDKsDirectory => DefaultBaseDirectory;

	public string SDKSetupDialogTitle => "PicoSDK Location";

	/// <summary>
	/// The setter stores null when the value equals the default, so an unset setting and one set to
	/// the default are kept alike; the getter maps null back to the default.
	/// </summary>
	public string BaseDirectory { get => settings.BaseDirectory ?? DefaultBaseDirectory; set => settings.BaseDirectory = value.NullIfEquals(DefaultBaseDirectory); }

	/// <summary>
	/// Keyed by repository name and filled both from the bulk file and from per-repository GitHub
	/// queries; it is read and written only under its own lock.
	/// </summary>
	readonly Dictionary<string, GithubRelease[]> releaseCache = new Dictionary<string, GithubRelease[]>();
	/// <summary>
	/// Keyed by URL; it holds texts that DownloadAndCache has already returned during this
	/// instance's lifetime.
	/// </summary>
	readonly Dictionary<string, string> downloadCache = new Dictionary<string, string>();

	public ToolchainBase(IExtractionHost c, BaseDirectorySetting a, IValueHolder<PicoSDKRulesBase> b)
	{
		this.host = c;
		githubClient = new GitHubClient(c.Downloader.GetClient, null);
		this.settings = a;
		rulesProvider = b;
	}

	public OverviewInfo Configuration => new OverviewInfo()
	{
		SDKNoun = "PicoSDK",
		IntroLine = "Below is the overview of PicoSDK checkouts and tools found on your system.",
		SDKListCaption = "PicoSDKs",
		ToolListCaption = "PicoSDK Tools",
		LocationListLabel = "Directory for PicoSDKs and tools:",
	};

	public string BaseDirectoryDisplay => Cleaner.DescribeDriveSpace(BaseDirectory, true);

	public SearchLocation[] ToolSearchLocations => new[] { new SearchLocation(BaseDirectory, "SDKs and tools") };

	public UiDispatcher GUIService => Context.GUIService.Invoker;

	public IExtractionHost Context => host;

	public bool IsDirectlyKnownVendorToolDirectory(string location)
	{
		// True only for an existing directory whose path equals BaseDirectory; subfolders of it do
		// not count.
		return location != null && Directory.Exists(location) && PathUtil.PathsEqual(location, BaseDirectory, PathSemanticsFlags.None);
	}

	public bool ConfigureToolSearchLocations(PortableGUIService gui)
	{
		var model = new VendorSDKManager.GUI.SimpleSDKLocationSetupDialog.ModelImpl(this);
		return Context.GUIService.ShowModelBasedWindow<bool>(model);
	}

	public IGuiServiceClient[] GetAllSDKs()
	{
		// This path rescans the disk on every call and neither reads nor updates cachedSdks,
		// unlike InstalledSdks.
		IGuiServiceClient[] sdks = LoadSdks();
		return sdks;
	}

	public EmbeddedSdkInfo[] InstalledSdks => cachedSdks ?? (cachedSdks = LoadSdks());

	public string ToolsDirectoryLabel => "PicoSDK tools directory (e.g. Python):";

	/// <summary>
	/// Directories under sdk are taken as checkouts in place, and each .sdklink file supplies an
	/// external checkout path, with the link file kept alongside it. An entry whose construction
	/// throws is skipped silently. A failure while listing the folder is logged, and the method
	/// returns whatever it collected before that point.
	/// </summary>
	EmbeddedSdkInfo[] LoadSdks()
	{
		var result = new List<EmbeddedSdkInfo>();
		try
		{
			var sdkDir = Path.Combine(BaseDirectory, SdkFolderName);
			if (Directory.Exists(sdkDir))
			{
				foreach (var dir in Directory.GetDirectories(sdkDir))
				{
					try
					{
						result.Add(new EmbeddedSdkInfo(this, dir, null));
					}
					catch
					{
					}
				}

				foreach (var link in Directory.GetFiles(sdkDir, "*.sdklink"))
				{
					try
					{
						// The whole file content is taken as the target path.
						var target = File.ReadAllText(link);
						result.Add(new EmbeddedSdkInfo(this, target, link));
					}
					catch (Exception)
					{
					}
				}
			}
		}
		catch (Exception ex)
		{
			Context.LogException(ex, "failed to process SDKs from " + BaseDirectory);
		}
		return result.ToArray();
	}

	/// <summary>
	/// Each folder under BaseDirectory other than sdk and the dot-prefixed ones is a tool kind, and
	/// each of its subfolders is a version. Under toolchain, the kind is chosen from the version
	/// name: toolchain/RISCV_x gets the RISC-V label, while toolchain/13.2 gets the ARM label.
	/// </summary>
	public ListingEntry[] GetAllTools()
	{
		var result = new List<ListingEntry>();
		try
		{
			if (Directory.Exists(BaseDirectory))
			{
				foreach (var dir in Directory.GetDirectories(BaseDirectory))
				{
					var name = Path.GetFileName(dir);
					// The sdk folder and dot-prefixed folders such as .dravidor are not tools.
					if (StringComparer.OrdinalIgnoreCase.Compare(name, SdkFolderName) != 0 && !name.StartsWith("."))
					{
						bool isToolchain = StringComparer.OrdinalIgnoreCase.Compare(name, ToolchainFolderName) == 0;
						foreach (var subdir in Directory.GetDirectories(dir))
						{
							var version = Path.GetFileName(subdir);
							var kind = name;
							if (isToolchain)
								kind = version.StartsWith("RISCV", StringComparison.OrdinalIgnoreCase) ? RiscVToolchainLabel : ArmToolchainLabel;
							result.Add(new InstalledTool(subdir, version, kind));
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			Context.LogException(ex, "failed to process tools from " + BaseDirectory);
		}
		return result.ToArray();
	}

	/// <summary>
	/// The user picks the version cmake file, and its folder becomes the SDK root. Nothing is
	/// copied: a link file named after the detected version is written under sdk so that a later
	/// LoadSdks lists it. Returns null on cancel, and throws if a folder or link for that version
	/// already exists.
	/// </summary>
	public string ImportSDKFromLocalFolder()
	{
		var request = new FileBrowseRequest(FileDialogType.Open, "Locate PicoSDK", "pico_sdk_version.cmake|pico_sdk_version.cmake");
		var dialog = Context.GUIService.CommonDialogs.ShowFileDialog(request);

		if (dialog != null)
		{
			var path = Path.GetDirectoryName(dialog);

			var ep = new EmbeddedSdkInfo(this, path, null);
			// Example: a checkout detected as version 2.1.0 gives BaseDirectory/sdk/2.1.0, and the
			// link file becomes BaseDirectory/sdk/2.1.0.sdklink.
			var sdk = Path.Combine(Path.Combine(BaseDirectory, SdkFolderName), ep.Description);
			if (Directory.Exists(sdk))
				throw new Exception(sdk + " already exists");

			var link = sdk + SdkLinkSuffix;
			if (File.Exists(link))
				throw new Exception(link + " already exists");

			Directory.CreateDirectory(Path.GetDirectoryName(link));
			File.WriteAllText(link, path);
			Context.GUIService.MessageBoxes.Show("Succesfully registered " + path, CommonMessageBoxImageType.Info);
			// Invalidates the cached list so that InstalledSdks picks up the new link.
			cachedSdks = null;
			return path;
		}
		return null;
	}

	/// <summary>
	/// The dialog model performs the download; this method only clears the SDK cache afterwards,
	/// even when the dialog returns no path.
	/// </summary>
	public string DownloadSdk(string selection, string piVSCodeReleaseForDownloads)
	{
		var model = new VendorSDKManager.GUI.PicoSDK.PicoSDKDownloadDialog.ModelImpl(this, selection, piVSCodeReleaseForDownloads);
		var path = Context.GUIService.ShowModelBasedWindow<string>(model);
		cachedSdks = null;
		return path;
	}

	/// <summary>
	/// Holding the lock across the network call serializes all release lookups. As a result, the
	/// bulk file is loaded before any per-repository query, and each repository is fetched at most
	/// once per instance once a fetch succeeds.
	/// </summary>
	public GithubRelease[] GetGithubReleases(string repoName)
	{
		lock (releaseCache)
		{
			if (!cachedReleaseLoaded)
			{
				cachedReleaseLoaded = true;
				// The flag is set before loading, so a failed bulk load is not retried.
				LoadOldReleases();
			}
			if (releaseCache.TryGetValue(repoName, out var cachedReleases))
				return cachedReleases;

			// Passes a per-repository file path under .dravidor, built from the normalized
			// repository name, together with the name itself.
			var releases = githubClient.GetReleases(repoName, Path.Combine(BaseDirectory, ".dravidor/" + PathUtil2.Normalize(repoName) + "-releases.json"));
			releaseCache[repoName] = releases;
			return releases;
		}
	}

	/// <summary>
	/// Fills releaseCache from one JSON object that maps repository names to release arrays. The
	/// local copy is reused when it was written less than a day ago; otherwise it is downloaded and
	/// rewritten. Any failure, parse errors included, is swallowed, which leaves GetGithubReleases
	/// to query repositories one by one.
	/// </summary>
	private void LoadOldReleases()
	{
		try
		{
			var allReleasesFile = Path.Combine(Path.Combine(BaseDirectory, DravidorFolderName), "AllReleases.json");
			string json = null;
			if (File.Exists(allReleasesFile))
			{
				var age = DateTime.Now - File.GetLastWriteTime(allReleasesFile);
				if (age.TotalDays < 1)
					json = File.ReadAllText(allReleasesFile);
			}
			if (json == null)
			{
				json = Context.Downloader.GetClient().DownloadString("https://sdkmirror.example/hwsupport/github/picosdk");

				Directory.CreateDirectory(Path.GetDirectoryName(allReleasesFile));
				File.WriteAllText(allReleasesFile, json);
			}
			if (JsonReader.ParseDocument(json) is JSONObject.Dictionary dict)
			{
				foreach (var kv in dict.Contents)
				{
					var j = JsonSerialization.Deserialize<GithubRelease[]>(kv.Value, false);
					// Entries that deserialize to null are skipped without affecting the others.
					if (j != null)
						releaseCache[kv.Key] = j;
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Prefers a git installed under BaseDirectory according to the auxiliary tool rules. If none
	/// is found and installIfMissing is set on the primary platform, it offers an install and then
	/// retries once. Otherwise it falls back to launching the bare command name git.
	/// </summary>
	public GitCommand ResolveGitCommand(bool installIfMissing)
	{
		var gitTool = rulesProvider.Value.AuxiliaryTools.FirstOrDefault(t => t.DirectoryName == "git");
		var item = CreateAuxiliaryToolItem(gitTool);
		var installed = PackageHelpers.GetInstalledVersion(item);
		if (installed != null)
		{
			var exe = Path.Combine(installed.InstallPath, gitTool.MainExe);
			if (File.Exists(exe))
				return new GitCommand(new ExtractorDirectory(Context.ExtractorDirectory), new LaunchSpec(exe, default(DocumentPath), null), null);
		}

		if (installIfMissing && Platform2.IsPrimaryPlatform)
		{
			var asset = item.Installs?.FirstOrDefault()?.GetAsset();
			// A result of 1 counts as success; passing false on the retry prevents a second
			// install prompt, so recursion goes at most one level deep.
			if (CommonOperations.InstallPackagesWithGUI(new[] { asset }, Context.GUIService).Value == 1)
				return ResolveGitCommand(false);
		}

		return new GitCommand(new ExtractorDirectory(Context.ExtractorDirectory), new LaunchSpec("git", default(DocumentPath), null), null);
	}

	/// <summary>
	/// If versions of the tool exist on disk but none equals the rules' version, the first matching
	/// subfolder is used instead and the URLs are reset to their default. Example: the rules ask
	/// for 2.45 while only 2.44 exists, so the item becomes version 2.44. Cloning leaves the shared
	/// rules object unchanged.
	/// </summary>
	BuildToolItem CreateAuxiliaryToolItem(PicoSDKRulesBase.AuxiliaryTool tool)
	{
		var subdirs = tool.GetOrderedMatchingSubdirs(BaseDirectory);
		if (subdirs != null && subdirs.Length != 0 && !subdirs.Contains(tool.Version))
		{
			tool = tool.Clone();
			tool.Version = subdirs[0];
			tool.URLs = default(PicoSDKRulesBase.PlatformDependentCollection<string>);
		}
		return CreateDownloadableTool(tool.DirectoryName, tool.Version, tool.URLs.EffectiveValue, null, null);
	}

	/// <summary>
	/// Adds at most one package for the bundle version. First choice is an exact tag match with an
	/// asset matching the file regex. Next is a version already on disk, with no assets. Last is
	/// the lowest release at or above the version, although the package still carries the requested
	/// version string. Network errors propagate; other failures are logged and add nothing.
	/// </summary>
	private void AddCMake(PicoSDKRulesBase backend, List<BuildToolItem> result, string version, string toolDirName)
	{
		try
		{
			// A bundle that lacks this tool's version adds nothing.
			if (string.IsNullOrEmpty(version))
				return;

			var tool = backend.DownloadableTools.FirstOrDefault(t => t.DirectoryName == toolDirName);
			var regex = tool.FileNameRegexes.EffectiveValue;
			if (regex == null || tool.RepoName == null)
				return;

			var releases = GetGithubReleases(tool.RepoName);
			var release = releases.FirstOrDefault(r => r.tag_name == version);
			if (release != null)
			{
				var asset = release.assets?.FirstOrDefault(a => regex.IsMatch(a.name));
				if (asset != null)
				{
					result.Add(CreateReleasePackage(tool, new[] { new ReleaseAssetInfo(version, asset) }, null));
					return;
				}
			}

			var subdirs = tool.GetOrderedMatchingSubdirs(BaseDirectory);
			if (subdirs != null && subdirs.Length != 0)
				result.Add(CreateReleasePackage(tool, new ReleaseAssetInfo[0], Path.GetFileName(subdirs[0])));
			else
			{
				release = FindReleaseAtLeast(releases, version);
				if (release != null)
				{
					var asset = release.assets?.FirstOrDefault(a => regex.IsMatch(a.name));
					if (asset != null)
						result.Add(CreateReleasePackage(tool, new[] { new ReleaseAssetInfo(version, asset) }, null));
				}
			}
		}
		catch (WebException)
		{
			// Rethrown so that a connectivity failure reaches the caller instead of being logged
			// as a missing package.
			throw;
		}
		catch (Exception ex)
		{
			Context.LogException(ex, "failed to process releases for " + toolDirName);
		}
	}

	/// <summary>
	/// Strips a leading v from both sides and returns the first release, in ascending version
	/// order, whose tag is not lower. Example: for 3.31 with tags v3.30.0, v3.31.2 and v4.0.0, the
	/// sorted walk skips 3.30.0 and returns v3.31.2. Null means no release is high enough.
	/// </summary>
	GithubRelease FindReleaseAtLeast(GithubRelease[] releases, string version)
	{
		if (version == null)
			return null;

		version = version.TrimStart('v');
		foreach (var release in releases.OrderBy(r => r.tag_name?.TrimStart('v'), new VersionComparer(false)).ToArray())
		{
			if (VersionComparer.Compare(release.tag_name?.TrimStart('v'), version, false) >= 0)
				return release;
		}
		return null;
	}

	/// <summary>
	/// A two-level cache for text files: the in-memory dictionary first, then a copy under
	/// .dravidor that counts as fresh for 7 days. A stale copy is refreshed from the network, and
	/// if that download fails the stale copy is returned in place of the error. With no copy at
	/// all, the error propagates. A stale copy served this way is not stored in the dictionary, so
	/// the next call tries the network again.
	/// </summary>
	string DownloadAndCache(string url, string cacheFileName)
	{
		lock (downloadCache)
		{
			if (downloadCache.TryGetValue(url, out var cachedText))
				return cachedText;

			var cacheFile = Path.Combine(Path.Combine(BaseDirectory, DravidorFolderName), cacheFileName);
			string oldText = null;
			if (File.Exists(cacheFile))
			{
				oldText = File.ReadAllText(cacheFile);
				if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile)).TotalDays < 7)
				{
					downloadCache[url] = oldText;
					return oldText;
				}
			}

			try
			{
				var text = Context.Downloader.GetClient().DownloadString(url);
				Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
				File.WriteAllText(cacheFile, text);
				downloadCache[url] = text;
				return text;
			}
			catch when (oldText != null)
			{
				return oldText;
			}
		}
	}

	/// <summary>
	/// Wraps release assets into a package rooted at BaseDirectory/&lt;tool folder&gt;, with
	/// archives kept under .dravidor/dist and the tool's setting for stripping the first archive
	/// path component.
	/// </summary>
	BuildToolItem CreateReleasePackage(PicoSDKRulesBase.DownloadableTool tool, ReleaseAssetInfo[] assets, string version = null)
	{
		return ReleasePackage.Create(Context, new RepoRef(ToolKindName, tool.DirectoryName), Path.Combine(BaseDirectory, tool.DirectoryName), Path.Combine(BaseDirectory, ".dravidor/dist"), assets, version, tool.StripFirstPathComponent);
	}

	/// <summary>
	/// Builds a package with one download when a URL is given, and with none otherwise. The archive
	/// unpacks into &lt;tool folder&gt;/&lt;version&gt;, and the cached archive path comes from the
	/// normalized URL. When kind is given, it replaces the folder name as the package name; this is
	/// how the ARM and RISC-V toolchains share one folder yet remain separate packages.
	/// </summary>
	BuildToolItem CreateDownloadableTool(string dirName, string version, string url, string kind = null, Action<UnpackContext> onUnpacked = null)
	{
		var toolDir = Path.Combine(BaseDirectory, dirName);
		var downloads = new DownloadItem[0];
		if (url != null)
		{
			downloads = new[]
			{
				new DownloadItem(Context, kind ?? dirName, version)
				{
					Url = url,
					TargetDirectory = Path.Combine(toolDir, version),
					CachedFilePath = Path.Combine(BaseDirectory, ".dravidor/dist/" + PathUtil2.Normalize(url)),
					ExtractArchive = true,
					OnUnpacked = onUnpacked,
				}
			};
		}
		return new ReleasePackage(Context, new RepoRef(ToolKindName, kind ?? dirName), toolDir, downloads, null);
	}

	/// <summary>
	/// The rules string holds a regular expression and a format string separated by =&gt;. All
	/// match groups, group 0 included, become the format arguments. Example: with
	/// ^(\d+)\.(\d+)=&gt;base/{1}.{2} and version 0.17.3, the groups are 0.17, 0 and 17, giving
	/// base/0.17. Returns null when the expression does not match.
	/// </summary>
	static string ExtractExtensionDataURL(PicoSDKRulesBase backend, string releaseVersion)
	{
		var tokens = KeyValueSplitter.SplitByString(backend.ExtensionDataURLBase, "=>", null, null);
		var match = Regex.Match(releaseVersion, tokens.Key);
		if (!match.Success)
			return null;

		var frm = tokens.Value;
		object[] args = match.Groups.OfType<Group>().ToArray();

		return string.Format(frm, args);
	}

	/// <summary>
	/// Requires a stable extension release to exist, but builds the URL from the rules'
	/// ExtensionDataVersion; the release tag only names the cached file.
	/// </summary>
	public Dictionary<string, PicoSDKVersionBundle> GetVersionBundles()
	{
		var releases = GetGithubReleases("raspberrypi/pico-vscode");
		var version = releases?.FirstOrDefault(t => t.IsStable) ?? throw new Exception("Failed to determine the latest Pico extension release");
		var backend = rulesProvider.Value;
		var extensionDataBaseURL = ExtractExtensionDataURL(backend, backend.ExtensionDataVersion) ?? throw new Exception("Failed to determine URL for " + version.tag_name);
		return JsonSerialization.Deserialize<Dictionary<string, PicoSDKVersionBundle>>(JsonReader.ParseDocument(DownloadAndCache(extensionDataBaseURL + "/versionBundles.json", "versionBundles-" + version.tag_name + ".json")), false);
	}

	public BuildToolItem[] GetSdkPackages(string sdkPath, bool isFirstRun, string piVSCodeReleaseForDownloads)
	{
		// A fresh entry is built for the path, so version detection runs again on each call.
		var sdk = new EmbeddedSdkInfo(this, sdkPath, null);
		return sdk.GetPackagesFor(isFirstRun, piVSCodeReleaseForDownloads);
	}

	public string BrowseForOnlineSDK()
	{
		return DownloadSdk(null, null);
	}

	/// <summary>
	/// One SDK checkout, either in place under sdk or reached through a link file. Its Description
	/// is the detected version, which also keys the tool releases and version bundles.
	/// </summary>
	public class EmbeddedSdkInfo : IGuiServiceClient
	{
		readonly ToolchainBase owner;
		readonly string path;
		readonly string linkTarget;
		readonly string version;

		public EmbeddedSdkInfo(ToolchainBase owner, string path, string linkTarget = null)
		{
			this.owner = owner;
			this.path = path;
			this.linkTarget = linkTarget;
			// Detected once, at construction; both Description and Identifier return this value.
			version = owner.rulesProvider.Value.VersionDetection.DetectVersion(path);
		}

		public string DisplayName => path;

		public string LinkTarget => linkTarget;

		public string Description => version;

		public string Identifier => Description;

		/// <summary>
		/// Lets the user pick a sample and copies it, with renaming, into the target folder. It
		/// then writes a build.bat that sets the environment and runs CMake with Ninja, runs that
		/// file as a background task, and offers to open the folder on success.
		/// </summary>
		public void Attach(PortableGUIService gui)
		{
			var configurator = new CMakeConfigurator(owner.rulesProvider.Value, DisplayName);

			var platforms = "PICO2;PICO2_W;PICO2 (RISC-V);PICO2_W (RISC-V);PICO;PICO_W".Split(';');

			var info = new ExamplesCustomization(@"c:\projects\sdktest\pico", "PICO", platforms);
			var selectProject = new VendorSDKManager.GUI.TestProjectSelectionDialog.ModelImpl(configurator, "", info);
			var sample = gui.ShowModelBasedWindow<SampleProjectSpec>(selectProject);
			// A cancelled selection leaves OriginalPath null, and nothing is done.
			if (sample.OriginalPath != null)
			{
				Directory.CreateDirectory(sample.TargetPath);
				CMakeConfigurator.CopyWithRenaming(owner.rulesProvider.Value, sample.OriginalPath, sample.TargetPath, DisplayName,
					Path.GetFileName(sample.TargetPath));

				var targetDevice = sample.TargetDevice;
				// Example: PICO2_W (RISC-V) gives pos 8, board PICO2_W and platform rp2350-riscv;
				// plain PICO2_W gives pos -1 and no platform.
				var pos = targetDevice.IndexOf("(RISC-V)");
				if (pos >= 0)
					targetDevice = targetDevice.Substring(0, pos).Trim();

				var commands = BuildCMakeEnvironment(pos >= 0 ? RiscVBoardId : null, null);

				StringBuilder command = new StringBuilder();

				// Each environment variable becomes a cmd set line, so the batch file reproduces
				// the environment outside this process.
				foreach (var e in commands.Variables.Records)
					command.AppendLine("set " + e.VariableName + "=" + e.Value);

				command.AppendLine("cd /d \"" + sample.TargetPath + "\"");

				var cmakeExe = commands.CMake ?? "cmake";

				command.AppendLine("mkdir build");
				command.AppendLine("cd build");
				// AdditionalParameters become -D options, such as PICO_SDK_PATH and
				// PICO_TOOLCHAIN_PATH.
				command.AppendLine(cmakeExe + " .. -G Ninja -DCMAKE_BUILD_TYPE=DEBUG -DWIFI_SSID=UNUSED  -DWIFI_PASSWORD=UNUSED -DPICO_BOARD=" + targetDevice + " " + string.Join(" ", commands.AdditionalParameters.Records.Select(r => "-D" + r.VariableName + "=" + r.Value)));
				command.AppendLine(cmakeExe + " --build .");

				var cmd = Path.Combine(sample.TargetPath, "build.bat");
				File.WriteAllText(cmd, command.ToString());

				var job = new ProgressItem("Building project");
				// The confirmation prompt is shown only when the background task reports success.
				if (gui.CommonDialogs.RunItemizedBackgroundTask(
					ItemsBuilder.Create("Building project", new[] { job }), p =>
				{
					using (job.CreateStatusTracker())
					{
						ExtractorRunner.Run(new ExtractorDirectory(owner.Context.ExtractorDirectory), new LaunchSpec(cmd, new DocumentPath(sample.TargetPath, null, null), null), p, null, false, null);
					}
					return true;
				}, 100).IsSuccess)
				if (gui.MessageBoxes.Ask("The project has been built successfully!\nThe build command line got saved into " + cmd + ".\nOpen the project directory now?", CommonMessageBoxImageType.Question))
					CommonOperations.OpenDirectory(sample.TargetPath);
			}
		}

		public void Detach(PortableGUIService gui)
		{
			PackageHelpers.GetObsoleteNames(this, owner);
			// LinkTarget holds the .sdklink file path, which is null for checkouts in place.
			CommonOperations.DeleteSDKWithPrompt(gui, this, owner, LinkTarget);
		}

		/// <summary>
		/// Reads INI-style text in which each [section] names a toolchain and each key=value line
		/// gives a value per platform key. Only lines whose key equals platformKey are kept,
		/// mapping section to value. Lines before the first section are ignored, and a repeated
		/// section overwrites the earlier value. Example: [tc1] followed by win32_x64=u gives tc1 →
		/// u for win32_x64.
		/// </summary>
		static OrderedDictionary<string, string> ParseSupportedToolchains(string content, string platformKey)
		{
			var result = new OrderedDictionary<string, string>(null);
			string section = null;
			foreach (var rawLine in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var line = rawLine.Trim();
				if (string.IsNullOrEmpty(line))
					continue;

				if (line.StartsWith("[") && line.EndsWith("]"))
					section = line.Substring(1, line.Length - 2);
				else if (section != null)
				{
					var kv = KeyValueSplitter.SplitAtNearestSeparator(line, '=', null, null);
					if (kv.Key == platformKey)
						result[section] = kv.Value;
				}
			}
			return result;
		}

		/// <summary>
		/// Maps the current platform state to a key in the toolchain list. The default state gives
		/// win32_x64, Stopped gives a darwin key and Started a linux key, each the arm64 variant
		/// when IsPortable is set. Any other state gives null.
		/// </summary>
		static string GetToolOptionFlags()
		{
			var platform = Platform2.CurrentPlatform;
			bool isArm64 = Platform2.IsPortable;
			if (platform == default(SessionState))
				return "win32_x64";
			else if (platform == SessionState.Stopped)
				if (!isArm64)
					return "darwin_x64";
				else
					return "darwin_arm64";
			else if (platform == SessionState.Started)
				if (!isArm64)
					return "linux_x64";
				else
					return "linux_arm64";
			else
				return null;
		}

		public BuildToolItem[] GetItems(bool isFirstRun) => GetPackagesFor(isFirstRun, null);

		/// <summary>
		/// Collects the packages this SDK needs. These are tools released per SDK version, the ARM
		/// and RISC-V toolchains plus CMake and Ninja from the version bundle, the auxiliary tools,
		/// and finally the examples. The bundle step is skipped when piVSCodeReleaseForDownloads is
		/// given. Its network errors propagate, while other failures are logged.
		/// </summary>
		public BuildToolItem[] GetPackagesFor(bool isFirstRun, string piVSCodeReleaseForDownloads)
		{
			var backend = owner.rulesProvider.Value;
			var examplesDirName = Path.Combine(DisplayName, backend.ExamplesSubdirectory);
			var examples = new ExamplesPackage(GetGitCommand, backend.ExamplesURL, examplesDirName, new RepoRef("examples", "examples"), "sdk-" + Description);

			var releases = owner.GetGithubReleases("raspberrypi/pico-sdk-tools");
			// Only tools without their own repository are candidates here, keyed by folder name.
			var candidates = backend.DownloadableTools.EnsureNotNull().Where(t => t.RepoName == null).ToOverridingDictionary(t => t.DirectoryName, t => new ToolDownloadState(t), null);

			foreach (var r in releases)
			{
				// Stops scanning releases once every candidate has an asset.
				if (!candidates.Values.Any(t => !t.HasAsset))
					break;

				if (!r.IsStable)
					continue;

				var match = backend.ToolReleaseTagRegex.Match(r.tag_name ?? "");
				// Only stable releases whose tag's primary group equals this SDK's version are
				// used. Each tool therefore gets its asset from the first such release in the list
				// that has a matching file.
				if (!match.Success || match.Groups[backend.ToolReleaseTagRegex.PrimaryIndex].Value != Description)
					continue;

				foreach (var a in candidates.Values)
					a.TryMatchAssets(r.assets);
			}

			var result = candidates.Values.Where(c => c.HasAsset).Select(CreatePackageForTool).ToList();

			if (piVSCodeReleaseForDownloads == null)
			{
				try
				{
					owner.GetGithubReleases("raspberrypi/pico-vscode");
					var releaseVersion = backend.ExtensionDataVersion;
					var extensionDataBaseURL = ExtractExtensionDataURL(backend, releaseVersion) ?? throw new Exception("Failed to determine URL for " + releaseVersion);
					var supportedToolchainsByVersion = owner.DownloadAndCache(extensionDataBaseURL.TrimEnd('/') + "/supportedToolchains.ini", "supportedToolchains-" + releaseVersion + ".ini");
					var versionBundlesJson = owner.DownloadAndCache(extensionDataBaseURL + "/versionBundles.json", "versionBundles-" + releaseVersion + ".json");

					var dict = ParseSupportedToolchains(supportedToolchainsByVersion, GetToolOptionFlags());
					var bundles = JsonSerialization.Deserialize<Dictionary<string, PicoSDKVersionBundle>>(JsonReader.ParseDocument(versionBundlesJson), false);

					// Falls back to the version with its last component replaced by 0. Example:
					// 2.1.1 is looked up as 2.1.1 and then as 2.1.0.
					if (bundles.TryGetValue(Description, out var bundle) || bundles.TryGetValue(NormalizeVersion(Description), out bundle))
					{
						// Toolchain names from the bundle key the parsed list, and a name with no
						// entry for this platform adds no package.
						if (dict.TryGetValue(bundle.toolchain ?? "", out var url))
							result.Add(owner.CreateDownloadableTool(ToolchainFolderName, bundle.toolchain, url, ArmToolchainLabel, FixUpUnpackedToolchain));

						if (dict.TryGetValue(bundle.riscvToolchain ?? "", out url))
							result.Add(owner.CreateDownloadableTool(ToolchainFolderName, bundle.riscvToolchain, url, RiscVToolchainLabel, FixUpUnpackedToolchain));

						owner.AddCMake(backend, result, bundle.cmake, "cmake");
						owner.AddCMake(backend, result, bundle.ninja, "ninja");
					}
				}
				catch (WebException)
				{
					throw;
				}
				catch (Exception ex)
				{
					owner.Context.LogException(ex, "Failed to load pico-vscode data");
				}

			}

			try
			{
				foreach (var tool in backend.AuxiliaryTools ?? new PicoSDKRulesBase.AuxiliaryTool[0])
					result.Add(owner.CreateAuxiliaryToolItem(tool));
			}
			catch (Exception ex)
			{
				owner.Context.LogException(ex, "Failed to load auxiliary tools");
			}

			// Examples are added last, after all tools.
			result.Add(examples);

			return result.ToArray();
		}

		/// <summary>
		/// Runs after a toolchain archive unpacks. If the target folder lacks bin but a subfolder
		/// has one, that subfolder's contents move up one level and the emptied subfolder is
		/// deleted, leaving bin directly under the version folder. Only the first such subfolder is
		/// moved.
		/// </summary>
		private void FixUpUnpackedToolchain(UnpackContext context)
		{
			var directory = context.Item.TargetDirectory;
			if (Directory.Exists(directory))
			{
				if (!Directory.Exists(Path.Combine(directory, "bin")))
				{
					foreach (var d in Directory.GetDirectories(directory))
					{
						if (Directory.Exists(Path.Combine(d, "bin")))
						{
							var progress = context.Progress;
							if (progress != null)
								StageRunner.Log(progress, "Moving " + d + " to " + directory + "...", VisibilityLevel.Hidden);
							foreach (var file in Directory.GetFiles(d))
								File.Move(file, Path.Combine(directory, Path.GetFileName(file)));
							foreach (var dd in Directory.GetDirectories(d))
								Directory.Move(dd, Path.Combine(directory, Path.GetFileName(dd)));
							Directory.Delete(d);
							break;
						}
					}
				}
			}
		}

		private static string NormalizeVersion(string version)
		{
			// A version without a dot, or a null version, is returned unchanged.
			var pos = version?.LastIndexOf('.') ?? -1;
			return pos < 0 ? version : (version.Substring(0, pos) + ".0");
		}

		/// <summary>
		/// Gathers PATH entries and CMake variables from this SDK's installed packages. An explicit
		/// toolchainPath replaces the installed toolchain lookup and also skips the RISC-V compiler
		/// choice.
		/// </summary>
		public BuildEnvironment3 BuildCMakeEnvironment(string platform, string toolchainPath = null)
		{
			var env = new BuildEnvironment3();
			var toolsByDir = new Dictionary<string, PicoSDKRulesBase.RunnableTool>();
			var backend = owner.rulesProvider.Value;

			foreach (var tool in backend.AuxiliaryTools)
				toolsByDir[tool.DirectoryName] = tool;
			// Downloadable tools are added second, so they replace auxiliary tools that have the
			// same folder name.
			foreach (var tool in backend.DownloadableTools)
				toolsByDir[tool.DirectoryName] = tool;

			// GetItems(true) runs the full package collection, including its release lookups, on
			// every call.
			var items = GetItems(true);
			foreach (var name in "cmake;ninja;python;git".Split(';'))
			{
				var dir = LocateTool(toolsByDir, items, name, ToolPathKind.Directory);
				if (dir != null)
					env.AdditionalPaths.Add(dir);
			}

			if (toolchainPath != null)
				env.AdditionalParameters.Set("PICO_TOOLCHAIN_PATH", toolchainPath);
			else
			{
				bool isRiscV = platform?.Contains("riscv") ?? false;
				var toolchain = PackageHelpers.GetInstalledVersion(items.FirstOrDefault(t => t.Identity.Owner == ToolKindName && t.Identity.Name == (isRiscV ? RiscVToolchainLabel : ArmToolchainLabel)));
				if (toolchain != null)
					env.AdditionalParameters.Set("PICO_TOOLCHAIN_PATH", toolchain.InstallPath);

				if (isRiscV && toolchain != null)
				{
					// A RISC-V toolchain whose version contains RISCV_ZCB selects the compiler
					// variant named below.
					if ((toolchain.Version?.Contains("RISCV_ZCB")).GetValueOrDefault())
						env.AdditionalParameters.Set("PICO_COMPILER", "pico_riscv_gcc_zcb_zcmp");
				}
			}

			// Ninja and CMake are needed as file paths; the other tools are needed as directories.
			env.AdditionalParameters.Set("CMAKE_MAKE_PROGRAM", LocateTool(toolsByDir, items, "ninja", ToolPathKind.File2));
			env.AdditionalParameters.Set("CMAKE_TRY_COMPILE_TARGET_TYPE", "STATIC_LIBRARY");
			env.AdditionalParameters.Set("PICO_DEOPTIMIZED_DEBUG", "1");

			var picotool = LocateTool(toolsByDir, items, "picotool", ToolPathKind.Directory);
			if (picotool != null)
			{
				env.AdditionalPaths.Add(picotool);
				env.AdditionalParameters.Set("picotool_DIR", picotool);
			}

			env.AdditionalParameters.Set("pioasm_DIR", LocateTool(toolsByDir, items, "tools", ToolPathKind.Directory));
			if (platform != null)
				env.AdditionalParameters.Set("PICO_PLATFORM", platform);

			env.AdditionalParameters.Set("PICO_SDK_PATH", DisplayName);
			env.CMake = LocateTool(toolsByDir, items, "cmake", ToolPathKind.File2);
			return env;
		}

		/// <summary>
		/// Finds a tool by folder name. For an installed package, Directory returns the folder of
		/// MainExe when MainExe holds a path separator, and the install path otherwise; File2
		/// returns the full MainExe path if that file exists. Without a package, the
		/// highest-versioned subfolder is used instead. An uninstalled package or an unknown name
		/// yields null.
		/// </summary>
		string LocateTool(Dictionary<string, PicoSDKRulesBase.RunnableTool> toolsByDir, BuildToolItem[] items, string dirName, ToolPathKind kind)
		{
			if (toolsByDir.TryGetValue(dirName, out var tool))
			{
				var item = items.FirstOrDefault(t => t.Identity.Owner == ToolKindName && t.Identity.Name == dirName);
				if (item != null)
				{
					var installed = PackageHelpers.GetInstalledVersion(item);
					if (installed != null)
					{
						var exe = PathUtil.ToNativePath(tool.MainExe);
						if (kind == ToolPathKind.Directory)
						{
							if ((exe?.IndexOfAny(new[] { '/', '\\' }) ?? -1) >= 0)
							{
								var exeDir = Path.GetDirectoryName(Path.Combine(installed.InstallPath, exe));
								if (Directory.Exists(exeDir))
									return exeDir;
								return null;
							}
							return installed.InstallPath;
						}

						if (exe != null)
						{
							var fullPath = Path.Combine(installed.InstallPath, exe);
							if (File.Exists(fullPath))
								return fullPath;
						}
						return null;
					}
				}
				else
				{
					var toolDir = Path.Combine(owner.BaseDirectory, tool.DirectoryName);
					if (Directory.Exists(toolDir))
					{
						var latest = Directory.GetDirectories(toolDir).OrderByDescending(d => Path.GetFileName(d), new VersionComparer(false)).FirstOrDefault();
						if (latest != null)
						{
							if (kind == ToolPathKind.Directory)
								return latest;

							var exe = PathUtil.ToNativePath(tool.MainExe);
							if (exe != null)
							{
								var fullPath = Path.Combine(latest, exe);
								if (File.Exists(fullPath))
									return fullPath;
							}
						}
					}
				}
			}
			return null;
		}

		GitCommand GetGitCommand() => owner.ResolveGitCommand(false);

		BuildToolItem CreatePackageForTool(ToolDownloadState state) => owner.CreateReleasePackage(state.tool, new[] { state.selectedAsset }, Description);

		/// <summary>
		/// Tracks the first asset matched for one candidate tool across releases.
		/// </summary>
		class ToolDownloadState
		{
			public readonly PicoSDKRulesBase.DownloadableTool tool;
			public ReleaseAssetInfo selectedAsset;

			public ToolDownloadState(PicoSDKRulesBase.DownloadableTool tool)
			{
				this.tool = tool;
			}

			/// <summary>
			/// False until TryMatchAssets records a match.
			/// </summary>
			public bool HasAsset => selectedAsset.Asset != null;

			/// <summary>
			/// Takes the first asset whose name matches the tool's file regex and records the
			/// primary group's text as the version; a primary index of 0 or less falls back to
			/// group 1. Example: with the version in group 1, an asset named tool-2.1.0-x64.zip
			/// records 2.1.0.
			/// </summary>
			public void TryMatchAssets(GithubRelease.Asset[] assets)
			{
				foreach (var asset in assets ?? new GithubRelease.Asset[0])
				{
					if (HasAsset)
						return;

					var rxs = tool.FileNameRegexes.EffectiveValue;
					if (rxs == null)
						return;

					var m = rxs.Match(asset.name ?? "");
					var index = rxs.PrimaryIndex;
					if (index <= 0)
						index = 1;

					if (m != null && m.Success)
						selectedAsset = new ReleaseAssetInfo(m.Groups[index].Value, asset);
				}
			}
		}

		enum ToolPathKind
		{
			Directory = 0,
			File2 = 1,
		}
	}

	/// <summary>
	/// Listing entry for one tool version folder found by GetAllTools, owned by its tool kind.
	/// </summary>
	public class InstalledTool : ListingEntry
	{
		public InstalledTool(string location, string version, string kind)
			: base(location, version, new RepoRef("tool", kind))
		{
		}

		public override string ToString() => Repo.Name + " " + Version + " at " + Location;
	}
}
