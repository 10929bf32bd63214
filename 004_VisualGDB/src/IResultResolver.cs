/// <summary>
/// Single-method contract that returns an IDocumentView looked up by name.
/// </summary>
public interface IResultResolver
{
	IDocumentView LookupItem(string name);
}
