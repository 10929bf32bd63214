/// <summary>
/// Finds the build tools that the program installs on demand (CMake), asking the user, failing or
/// downloading them when they are missing, as the caller chooses.
/// </summary>
public static class CcacheOptions
{
	public enum LocateMode
	{
		/// <summary>
		/// An interactive session asks whether to download the tool or browse for it; otherwise
		/// the tool is downloaded.
		/// </summary>
		Prompt,
		ThrowIfMissing,
		DownloadAutomatically,
		/// <summary>
		/// A missing tool is browsed for by the user.
		/// </summary>
		Browse,
		/// <summary>
		/// Only a tool that is already there is given; a missing one gives null.
		/// </summary>
		FindExisting,
		/// <summary>
		/// A missing tool is installed without asking (the user already chose to install it).
		/// </summary>
		Install,
	}

	public enum CMakeLocatorFlag
	{
		None,
		/// <summary>
		/// The CMake that the CMake project subsystem uses (a project whose sources only CMake
		/// describes).
		/// </summary>
		Dedicated,
	}

	/// <summary>
	/// The full path of cmake.exe.
	/// </summary>
	public static string GetCMakePath(CMakeLocatorFlag flags, LocateMode mode) => PackageInstaller.AuxiliaryPackages.CMake.LocateOrInstall(mode);
}
