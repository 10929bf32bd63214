/// <summary>
/// What a synchronization leaves out, and who handles its errors.
/// </summary>
public interface ITransferFilter
{
	/// <summary>
	/// The handler of files that fail to copy; null to only report them.
	/// </summary>
	ISyncFailureHandler e { get; }

	/// <summary>
	/// True for a file of the remote directory that is not copied to this computer.
	/// </summary>
	bool c_2(PathUtilities directory, string name);

	/// <summary>
	/// True for a file of the local directory that is not copied to the target.
	/// </summary>
	bool d_2(PathUtilities directory, string name);
}
