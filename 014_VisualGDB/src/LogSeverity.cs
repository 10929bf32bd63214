/// <summary>
/// Three severities in order: Info 0, Warning 1, Error 2. Default is Info.
/// </summary>
public enum LogSeverity
{
  Info = 0,
  Warning = 1,
  Error = 2,
}
