/*
 * A packages tree is built in a fresh GUID-named temporary folder, and ArduinoPackageProvider is
 * driven over it. The first test uses only the installed folders, where older platform and tool
 * versions must be reported as outdated. The second adds a package index JSON file offering a
 * newer platform, then checks the update version and the download list planned for it. The two
 * tests share no folder.
 */
using System;
using System.IO;
using System.Linq;
using VisualGDB.Backend.Arduino.PackageService;
using Xunit;

public class ArduinoPackageTests
{
	/// <summary>
	/// The tree holds two AVR platform versions, 1.8.5 and 1.8.6, each with a platform.txt and a
	/// boards.txt naming two boards, uno and nano. It also holds two empty avr-gcc tool folders,
	/// 5.4.0 and 7.3.0.
	/// </summary>
	static string MakePackagesFolder()
	{
		var dir = Path.Combine(Path.GetTempPath(), "arduino-" + Guid.NewGuid().ToString("N"));
		foreach (var version in new[] { "1.8.5", "1.8.6" })
		{
			var platformDir = Path.Combine(dir, "packages", "arduino", "hardware", "avr", version);
			Directory.CreateDirectory(platformDir);
			File.WriteAllText(Path.Combine(platformDir, "platform.txt"), "name=Arduino AVR Boards\nversion=" + version + "\n");
			File.WriteAllText(Path.Combine(platformDir, "boards.txt"), "# boards\nuno.name=Arduino Uno\nuno.build.mcu=atmega328p\nnano.name=Arduino Nano\n");
		}
		foreach (var version in new[] { "5.4.0", "7.3.0" })
			Directory.CreateDirectory(Path.Combine(dir, "packages", "arduino", "tools", "avr-gcc", version));
		return dir;
	}

	[Fact]
	public void OlderInstalledPlatformsAndToolsAreListedAsSupersededByTheNewest()
	{
		var dir = MakePackagesFolder();
		var provider = new ArduinoPackageProvider(new ArduinoCore(dir));

		var outdated = provider.GetOutdatedPackages();

		// Each package superseded by a newer installed one appears once, tools before platforms.
		// avr-gcc 5.4.0 is superseded by 7.3.0, and platform 1.8.5 by 1.8.6.
		Assert.Equal(new[] { "avr-gcc 5.4.0", "Arduino AVR Boards 1.8.5" }, outdated.Select(p => p.NameAndVersion));
		Assert.Equal(new[] { "7.3.0", "1.8.6" }, outdated.Select(p => p.NewestVersion));
		var items = provider.PackageItems.ToArray();
		// Installed platform items are listed newest first. Their details count the two name=
		// entries of boards.txt.
		Assert.Equal(new[] { "1.8.6", "1.8.5" }, items.Select(i => i.Version));
		Assert.All(items, i => Assert.Equal("Arduino Board Package with 2 board definitions", i.Details));
		Assert.All(items, i => Assert.NotNull(i.Location));
	}

	[Fact]
	public void AnInstalledPlatformWithANewerIndexedVersionDownloadsItAfterItsMissingTools()
	{
		var dir = MakePackagesFolder();
		var index = dir + "-package_index.json";
		File.WriteAllText(index, @"{""packages"":[{""name"":""arduino"",
""platforms"":[{""name"":""Arduino AVR Boards"",""architecture"":""avr"",""version"":""1.8.7"",""url"":""http://localhost/avr-1.8.7.tar.bz2"",""boards"":[{""name"":""Arduino Uno""}],
  ""toolsDependencies"":[{""packager"":""arduino"",""name"":""avr-gcc"",""version"":""7.3.0""},{""packager"":""arduino"",""name"":""avrdude"",""version"":""6.3.0""}]}],
""tools"":[{""name"":""avr-gcc"",""version"":""7.3.0"",""systems"":[{""host"":""i686-mingw32"",""url"":""http://localhost/gcc.zip""}]},
  {""name"":""avrdude"",""version"":""6.3.0"",""systems"":[{""host"":""x86_64-linux-gnu"",""url"":""http://localhost/avrdude.tar.bz2""},{""host"":""i686-mingw32"",""url"":""http://localhost/avrdude.zip""}]}]}]}");
		var provider = new ArduinoPackageProvider(new ArduinoCore(dir));
		// Indexes are loaded first, then the extra index file is applied on top.
		provider.LoadIndexes();
		provider.ApplyPackageIndexes(new[] { index }, false);

		var installed = provider.PackageItems.Single(i => i.Version == "1.8.6");
		Assert.Equal("1.8.7", installed.UpdateVersion);
		// The indexed 1.8.7 becomes an item of its own, with no Location because nothing is
		// installed for it.
		Assert.Null(provider.PackageItems.Single(i => i.Version == "1.8.7").Location);

		var downloads = ((ArduinoPackageProvider.ArduinoPlatformItem)installed).GetPackageActions();
		// The plan for 1.8.7 works through its tool dependencies. avr-gcc 7.3.0 is already
		// installed and is skipped. avrdude 6.3.0 is missing, so its i686-mingw32 entry (the zip)
		// is chosen over the linux tarball. The platform archive comes after its tools.
		Assert.Equal(new[] { "http://localhost/avrdude.zip", "http://localhost/avr-1.8.7.tar.bz2" }, downloads.Select(d => d.DownloadURL));
		// The expected path uses backslashes, so this check assumes Windows-style path joining.
		Assert.EndsWith(@"\packages\arduino\hardware\avr\1.8.7", downloads[1].InstallationPath);
	}
}
