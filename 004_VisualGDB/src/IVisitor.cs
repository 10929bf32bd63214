/// <summary>
/// Visits a single VisitTarget and returns a VisitResult for it.
/// </summary>
public interface IVisitor
{
	VisitResult Visit(VisitTarget target);
}
