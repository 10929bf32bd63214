/// <summary>
/// The items of a WICED project's drop-down menu (WicedProject.DropdownMenuItems). No part shows
/// or reads that menu, so it holds only the project it belongs to.
/// </summary>
internal class WICEDDropdownMenuItemsHost
{
	public readonly WicedProject Project;

	public WICEDDropdownMenuItemsHost(WicedProject project)
	{
		Project = project;
	}
}
