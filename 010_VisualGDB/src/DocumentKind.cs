/// <summary>
/// Where the document behind a project-tree item lives: a file on this machine, a file on the
/// remote build machine, a local copy of a remote file, a file that CMake generated, or no file at
/// all (a virtual item that the project opens itself).
/// </summary>
public enum DocumentKind
{
	Local,
	Remote,
	LocalCopy,
	CMake,
	Virtual,
}
