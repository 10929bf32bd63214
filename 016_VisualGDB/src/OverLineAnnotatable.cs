using System;

/// <summary>
/// A source of annotations shown above source lines (values, profiling and trace marks): how it
/// shows in a file, the annotation for a range of its lines, and a notice when they change.
/// </summary>
public interface OverLineAnnotatable
{
	AnnotationMode GetMode(string filePath);

	/// <summary>
	/// The annotation of the first line from firstLine to lastLine that has one; null when none does.
	/// Lines are those of the text the annotations were made for.
	/// </summary>
	OverLineAdornment GetOverLineAdornmentForFirstMatchingLine(string filePath, int firstLine, int lastLine);

	event Action OverLineAnnotationsChanged;
}
