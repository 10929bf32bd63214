using System.Runtime.InteropServices;

/// <summary>
/// What a finished parse reports about itself (CppSession.TranslationUnitResult.GetMetadata).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ParseMetadata
{
	public int ParsedFiles;
	public int CachedFiles;
	public int Errors;
}
