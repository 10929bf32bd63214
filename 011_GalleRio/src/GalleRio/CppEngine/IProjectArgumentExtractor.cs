/*
 * Declares how a project gives up its code sense data. A profile is built for a supported C++
 * project and configuration, then checked and opened for settings access, and it is notified
 * before multi-file searches.
 */
using CppProjectEngine.Interfaces;

namespace GalleRio.CppEngine
{
	public interface IProjectArgumentExtractor
	{
		CodeSenseProfile BuildProfileForSupportedCppProject(object dteProject, string configurationIncludingPlatform, ICppLanguageService service);
		bool CanAccessCodeSenseSettings(CodeSenseProfile profile);
		IProjectSettingsAccessor AccessCodeSenseSettings(CodeSenseProfile profile, object IDELevelInfo);
		/// <summary>
		/// reloadPending is passed by ref, so an implementation may change it and the caller sees
		/// the new value afterwards.
		/// </summary>
		void OnMultiFileSearchOperationStarting(object hierarchyObject, CodeSenseProfile profile, IMultiProjectInformationProvider provider, bool ignoreValidityFlags, ref bool reloadPending);
	}
}
