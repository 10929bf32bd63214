/// <summary>
/// Raised when a profiler's instrumentation (callgrind's collection) is switched on or off.
/// </summary>
internal delegate void InstrumentationChangedHandler(CallgrindProfiler sender, bool enabled);
