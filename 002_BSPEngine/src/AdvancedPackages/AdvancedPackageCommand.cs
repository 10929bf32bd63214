namespace BSPEngine.AdvancedPackages
{
	/// <summary>
	/// Type of an advanced package update script command.
	/// </summary>
	public enum AdvancedPackageCommand
	{
		/// <summary>
		/// Invalid is zero; End is fixed at 100 so new commands can take values below it.
		/// </summary>
		Invalid,
		CreateSubdirectory,
		GoToParentDirectory,
		CheckFile,
		InstallFile,
		InstallAndGzipFile,
		HardlinkFile,
		End = 100
	}
}
