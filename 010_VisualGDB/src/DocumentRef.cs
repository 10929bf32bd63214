/// <summary>
/// The canonical name of a project-tree item: the path of its document and where that document
/// lives. The default value names nothing.
/// </summary>
public struct DocumentRef
{
	public readonly string Path;
	public readonly DocumentKind Kind;

	public DocumentRef(string path, DocumentKind kind)
	{
		Path = path;
		Kind = kind;
	}

	public bool IsValid() => Path != null;
}
