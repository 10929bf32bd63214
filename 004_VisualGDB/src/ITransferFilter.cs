/// <summary>
/// What a synchronization leaves out, and who handles its errors.
/// </summary>
public interface ITransferFilter
{
	/// <summary>
	/// The handler of files that fail to copy; null to only report them.
	/// </summary>
	ISyncFailureHandler FailureHandler { get; }

	/// <summary>
	/// True for a file of the remote directory that is not copied to this computer.
	/// </summary>
	bool SkipsRemoteFile(PathUtilities directory, string name);

	/// <summary>
	/// True for a file of the local directory that is not copied to the target.
	/// </summary>
	bool SkipsLocalFile(PathUtilities directory, string name);
}
