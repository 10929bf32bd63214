/// <summary>
/// Whoever changes the selection of a tree; handlers of SelectionChanged compare it with
/// themselves to skip changes they made.
/// </summary>
public interface SelectionInfo
{
}
