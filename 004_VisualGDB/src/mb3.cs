/// <summary>
/// The files of one parse in the native engine and what it found in each (see NativeEngine).
/// </summary>
public interface mb3 : IParseInput
{
	/// <summary>
	/// The parse includes the main file.
	/// </summary>
	bool e { get; }

	/// <summary>
	/// The symbols and data found in one file, or null.
	/// </summary>
	IFileParseResult f(int index);

	void d(int inputFiles, out int[] includeIds, out bool mainFile);
}
