/// <summary>
/// Shows what committing an entry of a completion list would change (the commit handler of a
/// C/C++ completion list serves as one); a completion result carries it beside its committer.
/// </summary>
public interface IPreviewGenerator
{
}
