/// <summary>
/// A file kept in a Git LFS repository: the repository and the file's path inside it (the
/// transcript of an exported AI session tutorial).
/// </summary>
public class GitLFSFileReference
{
	public string RepositoryPath;
	public string FileRelativePath;
}
