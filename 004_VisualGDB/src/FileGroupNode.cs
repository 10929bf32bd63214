/// <summary>
/// The item of an Arduino sketch's tree that groups the libraries the sketch references (shown as
/// the "Referenced Libraries" folder).
/// </summary>
internal class FileGroupNode : IIdentifiable
{
	public readonly LibraryNode[] Libraries;

	public FileGroupNode(LibraryNode[] libraries)
	{
		Libraries = libraries;
	}

	public string UniqueID => "arduino://libraries";
}
