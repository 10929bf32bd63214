/// <summary>
/// No member is zero, so default(TokenCategory) is an unnamed value; the same holds for LineKind.
/// </summary>
public enum TokenCategory
{
    Keyword = 1,
    Identifier = 2,
    Literal = 3,
    Comment = 4,
    Operator = 5,
}
