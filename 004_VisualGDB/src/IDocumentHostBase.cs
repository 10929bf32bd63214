/// <summary>
/// The base of a document that an AI session works on (IDocumentHost); it adds no members of its
/// own.
/// </summary>
public interface IDocumentHostBase
{
}
