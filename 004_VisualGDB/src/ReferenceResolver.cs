using ObroVex.Session;

public class ReferenceResolver : PromptNode, ITrackedObject, TokenSpan
{
    public PromptBasedReference Reference { get; }
    public AnnotationEntry PrimaryValue { get; }
    public AnnotationEntry SecondaryValue { get; }
    public IColorMappable Parent { get; }

    public ReferenceResolver(PromptBasedReference data, LineTokenizedContext prompt, int startLine, int endLine, IColorMappable referrerTask)
    {
        this.Reference = data;
        this.Parent = referrerTask;
        // Reference and Parent are assigned first, so both are already set when this object is
        // handed to AddRegion.
        this.PrimaryValue = prompt.AddRegion(startLine, ItemKind.Primary, this);
        this.SecondaryValue = prompt.AddRegion(endLine, ItemKind.Secondary, this);
    }
}
