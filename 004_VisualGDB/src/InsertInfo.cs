/// <summary>
/// Where an edit of a document comes from (the user, or a program that fills the document); the
/// document hands it on to its edit handlers in EditorEventArgs.Source.
/// </summary>
public interface InsertInfo
{
}
