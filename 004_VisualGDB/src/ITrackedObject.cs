/// <summary>
/// An object that owns the anchors a document keeps for it (ISourceEditor.ResolveSymbol): a
/// tracked range, a reference in a prompt, a folding region. The document hands it back with
/// each anchor, so that views can tell what an anchor belongs to.
/// </summary>
public interface ITrackedObject
{
}
