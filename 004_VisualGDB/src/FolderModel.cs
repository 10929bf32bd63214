using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

/// <summary>
/// The applications that the platforms build into their domains (the boot loaders), shown
/// together in one folder of the Vitis tree; Platform is the platform they belong to, or null
/// when the folder gathers those of the whole workspace.
/// </summary>
public class FolderModel : IIdentifiable
{
	public readonly ParsedVitisWorkspace.SpecialApp[] Apps;
	public readonly ParsedVitisWorkspace.ParsedPlatform Platform;

	public FolderModel(ParsedVitisWorkspace.SpecialApp[] apps, ParsedVitisWorkspace.ParsedPlatform platform)
	{
		Apps = apps;
		Platform = platform;
	}

	public string UniqueID => "systemapps://" + Platform?.Name;
}
