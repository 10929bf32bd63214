/// <summary>
/// Equality helpers that treat two nulls as equal and exactly one null as unequal; otherwise they
/// defer to each type's own comparison.
/// </summary>
public static class NullSafeEquality
{
    public static bool AreEqualSafe(TokenizerState left, TokenizerState right)
    {
        if (left == null || right == null)
            return left == right;
        return left.IsSameState(right);
    }

    public static bool AreEqualValues(IColorMappable left, IColorMappable right)
    {
        if (left == null || right == null)
            return left == right;
        return left.Equals(right);
    }
}
