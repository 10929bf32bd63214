/// <summary>
/// Exposes a payload as a visitable node through Value; Accept only dispatches to element visitors
/// and returns null for any other or null visitor.
/// </summary>
public class ElementWrapper : VisitableNode
{
    private readonly Payload payload;

    public ElementWrapper(Payload payload)
    {
        this.payload = payload;
    }

    public override object Value
    {
        get
        {
            return payload;
        }
    }

    public override VisitResult Accept(NodeVisitor visitor)
    {
        return (visitor as ElementVisitor)?.Visit(this);
    }
}
