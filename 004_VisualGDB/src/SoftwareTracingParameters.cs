/// <summary>
/// The settings of software tracing (SoftwareTracing.xml): the library of default tracing
/// settings, each for the programs that define its required symbols on the devices its regex
/// matches (the tracing page takes the first match for a project that has no tracing settings yet).
/// </summary>
public class SoftwareTracingParameters
{
	public VisualGDB.Backend.DefaultTracingSettings[] AllSettings = new VisualGDB.Backend.DefaultTracingSettings[0];
}
