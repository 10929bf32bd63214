/// <summary>
/// A build subsystem that can tell the linker flags of a target (the configuration's Configurator),
/// used by LibraryResolver to find the libraries that define undefined symbols.
/// </summary>
internal interface IProjectConfigurator
{
	LinkerFlagsSnapshot GetLinkerFlags(BuildTarget3 project, string targetName);
}
