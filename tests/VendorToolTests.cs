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
public class VendorToolTests : IDisposable
{
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "bsp-tools-" + Guid.NewGuid().ToString("N"));

	public VendorToolTests()
	{
		Directory.CreateDirectory(_Dir);
	}

	public void Dispose()
	{
		Directory.Delete(_Dir, true);
	}

	class Sink : ILineSink
	{
		public readonly List<string> Lines = new List<string>();
		public void WriteMessage(string line) { lock (Lines) Lines.Add(line); }
		public void OnFinished() { }
	}

	class Host : IExtractionHost
	{
		public FileDownloader Downloader => AppHost.Downloader;
		public int DownloadThreadLimit => 1;
		public string ExtractorDirectory => null;
		public void LogException(Exception exception, string context) { }
		public void AdjustBuildCommandEnvironment(BuildCommand command, ref ModifiedEnvirionment.Record[] environment) { }
		public PortableGUIService GUIService => null;
	}

	BuildToolItem Package(string zip) => ReleasePackage.Create(new Host(), new RepoRef("tool", "hello"), Path.Combine(_Dir, "hello"), Path.Combine(_Dir, "dist"),
		new[] { new ReleaseAssetInfo("1.0", new GithubRelease.Asset { name = "hello-1.0.zip", browser_download_url = new Uri(zip).AbsoluteUri }) }, null, true);

	[Fact]
	public void MissingToolIsDownloadedAndInstalled()
	{
		string zip = Path.Combine(_Dir, "hello-1.0.zip");
		using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
		using (var writer = new StreamWriter(archive.CreateEntry("hello-1.0/bin/hello.txt").Open()))
			writer.Write("hello");

		var sink = new Sink();
		var previous = AppHost.ActionRunner;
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
		Assert.Empty(PackageHelpers.FilterNotInstalled(new[] { Package(zip) }));
	}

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

	class Manager : BuildCommand
	{
		public IGuiServiceClient[] Sdks;
		public IGuiServiceClient[] GetAllSDKs() => Sdks;
	}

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

		var obsolete = PackageHelpers.GetObsoleteNames(sdk1, new Manager { Sdks = new IGuiServiceClient[] { sdk1, sdk2 } });

		Assert.Equal(new[] { Path.Combine(tools, "ninja", "1.12") }, obsolete);
	}
}
