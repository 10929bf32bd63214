namespace VisualGDBExtensibility
{
	/// <summary>
	/// The exit code is null when the process ended without one.
	/// </summary>
	public delegate void ProcessExitedHandler(IAsyncProcess sender, int? exitCode);
}
