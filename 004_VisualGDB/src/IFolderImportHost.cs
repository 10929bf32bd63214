/// <summary>
/// A project whose folders are imported for a machine of its own (FolderImportWindow is told the
/// host; a project without one imports folders of this computer).
/// </summary>
internal interface IFolderImportHost
{
	ZalmeZa.Commands.RemoteHostSettings HostContext { get; }
}
