/// <summary>
/// How a source file is opened for the code sense (ProjectCodeSense.OpenSourceFile).
/// </summary>
public class OpenOptions
{
	/// <summary>
	/// The file that the opened one was reached from (a source including the opened header); the
	/// lookup of the translation unit tries that file's unit first. Null when there is none.
	/// </summary>
	public string Context;

	/// <summary>
	/// The project that the file's per-source settings name for it; that project's code sense
	/// opens the file before any other. Null when the settings name none.
	/// </summary>
	public string ProjectPath;
}
