/// <summary>
/// Options of a timed operation started with ILogger.BeginOperation.
/// </summary>
public enum ScopeOptions
{
	None = 0,
	Default = None,
}
