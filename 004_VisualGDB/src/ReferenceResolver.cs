using ObroVex.Session;

public class ReferenceResolver : PromptNode, ITrackedObject, GardaTec.Editor.TokenSpan
{
    public PromptBasedReference Reference { get; }
    public AnnotationEntry StartAnchor { get; }
    public AnnotationEntry EndAnchor { get; }
    public IColorMappable ClassificationKey { get; }

    public ReferenceResolver(PromptBasedReference data, LineTokenizedContext prompt, int startLine, int endLine, IColorMappable referrerTask)
    {
        this.Reference = data;
        this.ClassificationKey = referrerTask;
        // Reference and ClassificationKey are assigned first, so both are already set when this object is
        // handed to AddRegion.
        this.StartAnchor = prompt.AddRegion(startLine, ItemKind.Primary, this);
        this.EndAnchor = prompt.AddRegion(endLine, ItemKind.Secondary, this);
    }
}
