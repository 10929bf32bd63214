/// <summary>
/// The names under which the source files of the recorded frames are shown.
/// </summary>
public interface IDebugSymbolFileContext
{
	string GetNameAt(int fileID);
}
