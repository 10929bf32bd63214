using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A comment that starts with one of the task keywords (such as TODO), where it stands and its text.
/// </summary>
public class TodoItem
{
	public string File;
	public SourceCoordinates Position;
	public string Text;
}
