/// <summary>
/// How the machine that runs a toolchain's programs spells paths and finds them: natively
/// (this computer as it is), inside a Cygwin/MSYS shell, on a Unix machine, or in the Linux
/// subsystem of this computer.
/// </summary>
public enum PathMode2
{
	Native,
	Cygwin,
	UnixLike,
	LinuxSubsystem,
}
