/// <summary>
/// A copy of a document detached from its view (PromptDocumentHandle.CreateDetachedCopy): it keeps
/// the lines as they were, while the augmentation set shows other lines in their place.
/// </summary>
public interface IDetachedDocumentCopy
{
}
