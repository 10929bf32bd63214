/// <summary>
/// Reads and writes a project's files that live on another machine: the project tree opens them as
/// virtual documents through a local temporary copy, and saving uploads the copy back. Its type
/// GUID also keys the remote path stored in an editor buffer's user data.
/// </summary>
public interface IRemoteFileAccessManager
{
	/// <summary>
	/// Whether the path names a remote file of this project.
	/// </summary>
	bool Handles(string remotePath);

	void DownloadFile(string remotePath, string localPath);

	void UploadFile(string localPath, string remotePath);
}
