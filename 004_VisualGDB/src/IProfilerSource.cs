/// <summary>
/// Marks an object that supplies profiling data (a call tree or the like) to the profiler views.
/// </summary>
public interface IProfilerSource
{
}
