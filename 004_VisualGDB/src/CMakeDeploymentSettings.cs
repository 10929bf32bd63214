using System.ComponentModel;

/// <summary>
/// The deployment settings of a CMake project built on another machine, as its property grid in
/// Solution Explorer shows them (CMakeProject's DeploymentSettingsWrapper reads them from the
/// project's settings and writes them back when they change).
/// </summary>
internal class CMakeDeploymentSettings
{
	[Category("Deployment"), FormattingException("Deployment directory", null)]
	public string DeploymentDirectory { get; set; }

	[Category("Deployment"), FormattingException("Set LD_LIBRARY_PATH from dependent artifacts", null)]
	public bool SetLDLibraryPathFromDependentArtifacts { get; set; }
}
