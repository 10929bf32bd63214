/// <summary>
/// The commands that an open source editor carries out on its document (the group that snippet insertion joins).
/// </summary>
public interface IEditorCommands
{
}
