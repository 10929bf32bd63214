/*
 * Installer runs Install inside the item's single progress stage. Install picks the local file and
 * downloads it unless a usable copy is already there. It then checks the hash when one is given,
 * and extracts or copies the file into TargetDirectory before invoking OnUnpacked. Download writes
 * to a ".part" file and moves it to the final path only after the transfer returns, so the cached
 * path never holds a partly written download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Installs one tool version from a URL: downloads it (through the host's FileDownloader) to the
/// cached file, checks its SHA-256 when one is given, then unpacks the archive into the target
/// directory (or copies the file there) and runs OnUnpacked.
/// </summary>
public class DownloadItem : Asset
{
	readonly IExtractionHost _Host;
	readonly ProgressItem _Stage;

	public readonly string Name;
	public readonly string Version;

	public string Url;
	public string TargetDirectory;
	/// <summary>
	/// Where the downloaded file is kept; an existing file of the expected size is used again.
	/// </summary>
	public string CachedFilePath;
	public bool ExtractArchive;
	/// <summary>
	/// Drops the first directory of each archive entry (archives that wrap everything in one
	/// top folder).
	/// </summary>
	public bool StripContainerDirs;
	public string Sha256;
	public long Size;
	public bool WarnIfSameSizeTargetExists;
	public Action<UnpackContext> OnUnpacked;

	public DownloadItem(IExtractionHost host, string name, string version = null)
	{
		_Host = host;
		Name = name;
		Version = version;
		_Stage = new ProgressItem(version == null ? "Installing " + name : "Installing " + name + " " + version);
	}

	public override IEnumerable<ProgressItem> ProgressItems => new[] { _Stage };

	public override bool Installer(ProgressContext ctx)
	{
		return StageRunner.RunProcessingItem(_Stage, () => Install(ctx));
	}

	void Install(ProgressContext ctx)
	{
		if (Url == null)
			throw new Exception("No download is known for " + Name);
		// Without CachedFilePath the file goes to the temp directory under the URL's last path
		// segment (".../tool.zip" becomes "tool.zip"); Extract later picks the archive format from
		// this name.
		string file = CachedFilePath ?? Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(Url).LocalPath));
		if (!IsUsable(file))
			Download(file, ctx);
		else if (WarnIfSameSizeTargetExists)
			ctx.Log("Using the previously downloaded " + file);

		// The hash is compared as hex without dashes, ignoring case; on a mismatch the file is
		// deleted so that the next attempt downloads it again.
		if (Sha256 != null)
		{
			string actual;
			using (var stream = File.OpenRead(file))
			using (var sha = SHA256.Create())
				actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
			if (!StringComparer.OrdinalIgnoreCase.Equals(actual, Sha256))
			{
				File.Delete(file);
				throw new Exception("Checksum mismatch for " + Url + ": expected " + Sha256 + ", got " + actual);
			}
		}

		Directory.CreateDirectory(TargetDirectory);
		if (ExtractArchive)
			Extract(file, ctx);
		else
			File.Copy(file, Path.Combine(TargetDirectory, Path.GetFileName(file)), true);

		// OnUnpacked runs only after extraction or copying succeeded, since every failure above
		// throws first.
		OnUnpacked?.Invoke(new UnpackContext(this, ctx));
	}

	bool IsUsable(string file)
	{
		if (!File.Exists(file))
			return false;
		// A Size of zero or less means the size is unknown, and then any existing file is reused.
		return Size <= 0 || new FileInfo(file).Length == Size;
	}

	void Download(string file, ProgressContext ctx)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		string temp = file + ".part";
		ctx.Log("Downloading " + Url + "...");
		var uri = new Uri(Url);
		// The multi-threaded downloader is used only when the size is known, more than one thread
		// is allowed, and the scheme is HTTP or HTTPS; otherwise a single client fetches the file.
		if (Size > 0 && _Host.DownloadThreadLimit > 1 && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
		{
			using (var task = _Host.Downloader.CreateTask(Url, temp, Size))
			{
				task.SpeedReported += (sender, done, total, speed) => ctx.ReportProgress(done, total);
				task.Start(_Host.DownloadThreadLimit);
				task.Wait();
				var errors = task.GetErrors();
				if (errors != null)
					throw new AggregateException("Failed to download " + Url, errors);
			}
		}
		else
		{
			using (var client = _Host.Downloader.GetClient())
				client.DownloadFile(uri, temp);
		}
		// An older file at the path, for example one of the wrong size, is removed first because
		// File.Move fails when the destination exists.
		if (File.Exists(file))
			File.Delete(file);
		File.Move(temp, file);
	}

	void Extract(string file, ProgressContext ctx)
	{
		ArchiveTools.ExtractionFilter filter = null;
		if (StripContainerDirs)
			filter = (string entry, ref string relativePath) =>
			{
				// Entry paths are split on backslashes, so "tool-1.2\bin\gcc.exe" becomes
				// "bin\gcc.exe"; a path with no backslash is set to null.
				int pos = relativePath.IndexOf('\\');
				relativePath = pos < 0 ? null : relativePath.Substring(pos + 1);
			};
		var context = new ExtractionContext(TargetDirectory, filter, null, (done, total) => ctx.ReportProgress(done, total));
		context.LogLine += ctx.Log;
		// The name is lowercased so that endings such as ".ZIP" or ".TGZ" are recognized.
		string name = file.ToLowerInvariant();
		using (var stream = File.OpenRead(file))
		{
			if (name.EndsWith(".zip"))
				StreamWrappers.ExtractZip(stream, context);
			else if (name.EndsWith(".tar.gz") || name.EndsWith(".tgz"))
				StreamWrappers.ExtractTarGz(stream, context);
			else if (name.EndsWith(".tar"))
				StreamWrappers.ExtractTar(stream, context, null);
			else
				throw new Exception("Unsupported archive format: " + file);
		}
	}
}
