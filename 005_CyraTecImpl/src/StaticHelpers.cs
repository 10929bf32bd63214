/// <summary>
/// Holds a single static method, DoNothing, whose body is empty.
/// </summary>
internal static class StaticHelpers
{
  public static void DoNothing()
  {
  }
}
