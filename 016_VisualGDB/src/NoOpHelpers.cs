/// <summary>
/// Holds one static method whose body is empty, so a call returns at once.
/// </summary>
internal static class NoOpHelpers
{
    public static void DoNothing()
    {
    }
}
