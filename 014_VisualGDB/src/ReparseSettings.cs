/// <summary>
/// Reparse options made of an enable flag, minimum, maximum and current delays, and a count.
/// </summary>
public struct ReparseSettings
{
  public bool IsEnabled;
  public int MinDelay;
  public int MaxDelay;
  public int Delay;
  public int Count;
}
