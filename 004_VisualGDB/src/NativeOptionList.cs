/// <summary>
/// The native engine's option lists (see CppSession.SetFileOptions).
/// </summary>
public enum NativeOptionList
{
	Defines = 0,
	InputFiles = 1,
	SubroutinesAndLabels = 2,
}
