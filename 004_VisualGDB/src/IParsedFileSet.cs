/// <summary>
/// The files of one parse in the native engine and what it found in each (see NativeEngine).
/// </summary>
public interface IParsedFileSet : IParseInput
{
	/// <summary>
	/// The parse includes the main file.
	/// </summary>
	bool IncludesMainFile { get; }

	/// <summary>
	/// The symbols and data found in one file, or null.
	/// </summary>
	IFileParseResult GetFileResult(int index);

	void GetIncludeIds(int inputFiles, out int[] includeIds, out bool mainFile);
}
