using CppProjectEngine.Interfaces;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;

/// <summary>
/// A build subsystem that knows the exact flags of each source file (CMake's compile commands) and
/// adds them to the code sense profile of its configuration (ProjectConfiguration.UpdateCodeSense).
/// </summary>
internal interface CodeSenseHandler
{
	void ImportCMakeFlags(CodeSenseProfile profile, ICppLanguageService languageService);
}
