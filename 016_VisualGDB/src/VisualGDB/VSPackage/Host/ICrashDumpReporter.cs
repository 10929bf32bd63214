// Host stand-in: the crash dump reporter of the host program; the package only registers the
// assembly that holds it (here the program's own).
public interface ICrashDumpReporter
{
}
