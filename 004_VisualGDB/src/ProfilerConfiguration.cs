/// <summary>
/// The settings of the profiler sessions (ProfilerConfiguration.xml).
/// </summary>
public class ProfilerConfiguration
{
}
