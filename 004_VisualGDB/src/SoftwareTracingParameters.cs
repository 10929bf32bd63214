/// <summary>
/// The settings of software tracing (SoftwareTracing.xml).
/// </summary>
public class SoftwareTracingParameters
{
}
