/*
 * Drives a Linux target for tests by running commands, capturing their output lines and exit code,
 * and moving files; async launches return IAsyncProcess handles.
 */
namespace VisualGDB.AutoTests
{
	public interface ILinuxTargetWrapper
	{
		bool RunCommand(string cmd, string args, string dir = null, bool sudo = false);
		string[] RunAndGetOutput(out int exitCode, string cmd, string args, string dir = null, bool failOnBadExitCode = true);
		string RetreiveFile(string fileName);
		void UploadFile(string file, string contents);

		IAsyncProcess LaunchProcessAsync(string exe, string dir);
		IAsyncProcess LaunchProcessAsyncEx(string exe, string args, string dir, string env);
	}
}
