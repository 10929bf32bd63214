/// <summary>
/// Passed with a path that a list editor has just picked: whether the user asked for the path to
/// be stored relative to the project directory.
/// </summary>
public class EditArgs
{
	public bool RelativePath;
}
