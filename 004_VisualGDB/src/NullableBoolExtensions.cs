/// <summary>
/// Parses the source's State as an integer: positive values give true, zero or negatives false, and
/// missing or non-numeric text gives null.
/// </summary>
public static class NullableBoolExtensions
{
    public static bool? ToNullableBool(this ITagSource source)
    {
        int result;
        if (int.TryParse(source.State, out result))
        {
            return result > 0;
        }
        return null;
    }
}
