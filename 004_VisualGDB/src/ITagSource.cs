using VisualGDBExtensibility;

/// <summary>
/// A tracepoint written into a source file as a tag (found by the background scan of the sources,
/// ScanServiceBase.FoundTracepoints), as the tracepoint list shows and edits it: where it stands,
/// its name, state, level and virtual folder as the tag gives them, and the
/// tracepoint of the trace session that it became (null while no session traces it). Setting a
/// property or deleting the tracepoint edits the tag in its source file.
/// </summary>
public interface ITagSource
{
	string Name { get; set; }

	FileAndLine Location { get; }

	/// <summary>
	/// The function that the tracepoint stands in, or null.
	/// </summary>
	string Symbol { get; }

	/// <summary>
	/// The tracepoint's level (1 to 7): the trace views hide the events of tracepoints below the
	/// level they show.
	/// </summary>
	int Level { get; set; }

	/// <summary>
	/// The virtual folders that the tracepoint stands in, outermost first (empty: the top level).
	/// </summary>
	string[] FolderPath { get; set; }

	/// <summary>
	/// The tag's state argument (the condition of the tracepoint's macro call): 1 traces, 0 does
	/// not, an expression traces where it holds (NullableBoolExtensions.ToNullableBool reads it).
	/// </summary>
	string State { get; set; }

	TracepointGroup AttachedTracepoint { get; }

	/// <summary>
	/// Removes the tag from its source file.
	/// </summary>
	void Delete();
}
