public partial interface ProjectWizardComponent
{
	/// <summary>
	/// Whether this host can download and install a missing toolchain package for a project (the
	/// missing-toolchain repair does it then; otherwise it takes a toolchain that is installed).
	/// </summary>
	bool CanDownloadToolchains { get; }
}
