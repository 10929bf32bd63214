// Stand-in (named in the README): the installer of advanced packages (the "XXAD" stream). Its byte
// layout is in no part, so extracting such a package refuses with a message saying so.
using System;
using System.IO;
using BSPEngine.AdvancedPackages;
using Dravidor.GUI.Portable.Legacy;

/// <summary>
/// Installs an advanced package (the "XXAD" stream, raw or xz-compressed): its summary, then the
/// commands of AdvancedPackageCommand with the file data. The byte layout of that stream is not
/// part of this program, so Extract refuses such packages and says so; .zip, .tar.gz and .tar.bz2
/// packages install through StreamWrappers.
/// </summary>
internal class PackageExtractor
{
	readonly Stream _Source;
	readonly IItemizedProgressReporter _Reporter;

	public delegate void InstallPathResolver(AdvancedPackageSummary summary, ref string path);

	public class Warning
	{
		public string Message;
	}

	/// <summary>
	/// Problems that do not stop the installation.
	/// </summary>
	public event Action<Warning> WarningReported;

	/// <summary>
	/// Lets the installer move the package to another directory once its summary is read.
	/// </summary>
	public event InstallPathResolver ResolvingInstallPath;

	public PackageExtractor(Stream source, string targetDirectory, IItemizedProgressReporter reporter)
	{
		_Source = source;
		InstallDirectory = targetDirectory;
		_Reporter = reporter;
	}

	/// <summary>
	/// Where the package went (the target directory unless ResolvingInstallPath moved it).
	/// </summary>
	public string InstallDirectory { get; private set; }

	public AdvancedPackageSummary Extract()
	{
		throw new NotSupportedException("Advanced packages (XXAD) cannot be installed by this program: their format is not part of it. Install the package from its .zip, .tar.gz or .tar.bz2 archive.");
	}
}
