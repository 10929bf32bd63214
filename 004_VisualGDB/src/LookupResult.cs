/// <summary>
/// What IToolchainProvider2.FindToolchain reads from the remote file system for a path: the
/// file's bytes, or a null Buffer when the file could not be read.
/// </summary>
public struct LookupResult
{
	public byte[] Buffer;
}
