using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One fold region of a file as the editor takes it: the range, the text shown while it is
/// collapsed, the name of its kind, and whether the editor folds it with the others. A default
/// value has no range (length_present is false) and stands for "no region".
/// </summary>
public struct OutlineNode
{
	public string collapsed;
	public string name;
	public bool included;

	SourceRange _Range;

	public bool length_present { get; private set; }

	public SourceRange source_range
	{
		get { return _Range; }
		set
		{
			_Range = value;
			length_present = true;
		}
	}
}
