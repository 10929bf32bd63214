/// <summary>
/// Commands of the kernel-module project tree (its project and file context menus) and the ids of
/// its two submenus, KernelMenu and ExplorerMenu, which MenuCatalog.GetMenuFor turns into menu items.
/// </summary>
public enum KernelCommand
{
	AdvancedSettings,
	CancelInitialization,
	ConfigureProject,
	ExplorerMenu,
	KernelMenu,
	OpenInSolutionExplorer,
	OpenRelatedMakefile,
	OpenSshWindow,
	OpenTerminalHere,
	ReloadProject,
	RescanKernelRelease,
	ShowConfigurationLog,
	VirtualMachine,
}
