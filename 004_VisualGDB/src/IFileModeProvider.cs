/// <summary>
/// Chooses the Unix permissions of files copied to a target.
/// </summary>
public interface IFileModeProvider
{
	/// <summary>
	/// The permissions (e.g. octal 644) for the file.
	/// </summary>
	int GetFileMode(PathUtilities file);
}
