/// <summary>
/// How ExtractorDirectory.Start runs a command line.
/// </summary>
public enum ProcessOptions
{
	None = 0,
	/// <summary>
	/// The output lines are kept until the caller reads them, so that none is lost between the
	/// start and the moment the caller begins to observe them.
	/// </summary>
	CaptureOutput = 1,
}
