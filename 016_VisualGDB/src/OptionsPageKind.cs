/// <summary>
/// The package's pages in the IDE's Tools/Options dialog that DebugIntegration.OpenOptionsPage
/// opens.
/// </summary>
public enum OptionsPageKind
{
	CppLanguageService,
	BuildLog,
	Embedded,
}
