/// <summary>
/// Listens to the output of a program shown in a console (CommandArgs2): a test session reads
/// the test program's output lines into its report this way.
/// </summary>
public interface ITestSession
{
	/// <summary>
	/// Output that the program has printed.
	/// </summary>
	void LogMessage(object sender, string message);

	/// <summary>
	/// The program has ended, with its exit code when that is known.
	/// </summary>
	void OnTimeoutChanged(object sender, int? resultCode);
}
