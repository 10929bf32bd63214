/// <summary>
/// QEMU as an auxiliary tool: installed under the tools directory, its folder kept in the QEMU settings.
/// </summary>
internal static class QemuPackage
{
    public static readonly PackageInstaller.AuxiliaryPackage Package = new PackageInstaller.AuxiliaryPackage(PackageInstaller.AuxiliaryPackageType.qemu, "qemu", "qemu-system-x86_64.exe", () => AppSettingsHost.Instance.Settings.Tools.ToolDirectory, d => AppSettingsHost.Instance.Settings.Tools.ToolDirectory = d, PackageInstaller.PathMode.Directory)
	{
		DisplayName = "QEMU"
	};
}
