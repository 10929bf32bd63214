using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A machine that a plug-in runs commands on and moves files to and from: this computer or a
	/// remote host.
	/// </summary>
	public interface IVisualGDBTarget
	{
		string HostName { get; }

		CommandOutput RunCommandSynchronously(string executable, string arguments, string workDir, Dictionary<string, string> environment);
		/// <summary>
		/// Throws when the command cannot start or does not end within the timeout (-1: none).
		/// </summary>
		CommandOutput RunCommandSynchronously(ProcessLaunchParameters parameters, int timeout);

		IAsyncProcess CreateAsynchronousProcess(string executable, string arguments, string workDir, Dictionary<string, string> environment);
		IAsyncProcess CreateAsynchronousProcess(ProcessLaunchParameters parameters);

		/// <summary>
		/// Copies a directory with a progress window; mode is the window's title and id names the
		/// directory in it.
		/// </summary>
		void DownloadDirectoryWithGUI(string remoteDirectory, string localDirectory, string mode, string id);
		void UploadDirectoryWithGUI(string localDirectory, string remoteDirectory, string mode, string id);

		void DownloadFile(string sourceRemotePath, string destination);
		void UploadFile(string localFile, string destinationRemotePath);
	}
}
