using ZalmeZa.Documents;

namespace GardaTec.Terminal
{
	/// <summary>
	/// Where the smart terminal runs its commands (the IDE package hands in its
	/// PackageTerminalTarget): this computer, or the remote host that a directory's TargetID names.
	/// </summary>
	public interface ISmartTerminalTarget
	{
		/// <summary>
		/// Starts the command in its working directory on the machine of that directory.
		/// </summary>
		IPresentableTerminalSession StartCommand(TerminalCommandRequest request);

		/// <summary>
		/// The directory in its full form; throws when it is no directory.
		/// </summary>
		DocumentPath ValidateDirectory(DocumentPath path);

		/// <summary>
		/// Whether paths of the directory's machine are Windows paths.
		/// </summary>
		bool IsWindows(DocumentPath path);
	}
}
