/// <summary>
/// The editor buffer behind a parse request; parsers cast it to the position and text interfaces
/// that it implements.
/// </summary>
public interface ParseHandler
{
}
