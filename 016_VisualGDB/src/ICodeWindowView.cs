/// <summary>
/// The primary view of a code window, which a source file's language service adorns (the
/// navigation bars and the adornment over the text).
/// </summary>
public interface ICodeWindowView
{
}
