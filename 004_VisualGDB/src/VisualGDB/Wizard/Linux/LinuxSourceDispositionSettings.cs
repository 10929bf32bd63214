using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Linux
{
	/// <summary>
	/// Where the sources of an imported Linux project stay and how the two machines see them:
	/// reached directly over SSH (RemoteDirectoryForDirectAccess), copied by a transfer action
	/// (SourceTransferRecord) or shared through a mounted folder (MountRecord). Paths on this
	/// computer may name the project directory as $(ProjectDir).
	/// </summary>
	public class LinuxSourceDispositionSettings
	{
		public string AlternativeSourceDirectory_Local;
		public string AlternativeBuildDirectoryEncodedWithVars;
		public string UnexpandedRemoteSourceDirectory;
		public string RemoteDirectoryForDirectAccess;
		public bool SourcesDownloadedFromRemoteMachine;
		public SourceTransferAction SourceTransferRecord;
		public MountedDirectoryEntry MountRecord;

		static string ExpandProjectDir(string path, string projectDir) => path?.Replace("$(ProjectDir)", projectDir);

		/// <summary>
		/// The sources on this computer: the alternative directory, else the project directory.
		/// </summary>
		public string GetLocalSourceDirectory(string projectDir) => ExpandProjectDir(AlternativeSourceDirectory_Local, projectDir) ?? projectDir;

		public string GetRemoteSourceDirectory(string projectDir) => ExpandProjectDir(UnexpandedRemoteSourceDirectory, projectDir);
	}
}
