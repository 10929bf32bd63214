using System.Collections.Generic;

/// <summary>
/// A job that installs one tool version: the progress items it shows and the installer that runs
/// them. Jobs run in ascending Priority.
/// </summary>
public abstract class Asset
{
	public int Priority;

	public abstract IEnumerable<ProgressItem> ProgressItems { get; }

	/// <summary>
	/// Installs the tool; false when it failed (the failure is in the progress log).
	/// </summary>
	public abstract bool Installer(ProgressContext ctx);
}
