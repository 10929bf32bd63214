/*
 * Eight transport types; None is 0, so an unset field holds it.
 */
namespace ZalmeZa.Commands
{
	public enum TransportType
	{
		None,
		SSH,
		Alias,
		Vagrant,
		BuiltinShortcut,
		LinuxSubsystem,
		CustomTarget,
		ManagedVM
	}
}
