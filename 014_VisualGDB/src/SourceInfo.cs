/// <summary>
/// Title, path and description strings with an enabled flag. The strings default to null.
/// </summary>
public struct SourceInfo
{
  public string Title;
  public string Path;
  public string Description;
  public bool IsEnabled;
}
