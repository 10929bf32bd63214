/// <summary>
/// What a reader of build output (IRecordReader) found in a line: the progress of the build as a
/// fraction from 0 to 1 with the text shown beside it, and whether the line only reported
/// progress and is left out of the build log.
/// </summary>
public struct ProgressInfo
{
	public bool HasProgress;
	public double Fraction;
	public string Text;
	public bool Handled;
}
