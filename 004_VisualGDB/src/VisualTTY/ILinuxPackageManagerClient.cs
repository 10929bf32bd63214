/*
 * Package-manager client driven over SSH: probe for it, list packages, and build a command line
 * for a package action; commands run through ISSHCommandRunner.
 */
namespace VisualTTY
{
    public interface ILinuxPackageManagerClient
    {
        int Probe(ISSHCommandRunner runner);
        LinuxPackageInfo[] QueryAllPackages(ISSHCommandRunner runner, bool allVersions = false);
        string GetCommandLineForPackageOperation(LinuxPackageInfo[] packages, LinuxPackageInfo.PackageAction action, PackageCommitOptions options);
    }

    public interface ISSHCommandRunner
    {
        string[] RunCommand(string command);
        EnvironmentVariables SetenvSyntax { get; }
    }
}
