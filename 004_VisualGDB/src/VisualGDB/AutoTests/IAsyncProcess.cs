/*
 * Minimal handle to an asynchronously launched process: kill, wait, exit status.
 */
namespace VisualGDB.AutoTests
{
	public interface IAsyncProcess
	{
		void Kill();
		bool WaitForExit(int timeout);
		int ExitCode { get; }
		bool HasExited { get; }
	}
}
