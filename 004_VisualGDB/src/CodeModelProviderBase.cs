using System.Collections.Generic;
using CFLAGSFilters = CppProjectEngine.Settings.CFLAGSFilters;
using GalleRio.CppEngine;

/// <summary>
/// What a project hands its CodeModelUpdater after each load of its structure: the source of its
/// code model for code sense.
/// </summary>
internal interface CodeModelProviderBase
{
	/// <summary>
	/// Adds the project's source files to the set. A file is taken when the extension map has its
	/// extension mapped to true (a null map takes every file).
	/// </summary>
	void AddSourceFilesToDocuments(SourceFileSet files, Dictionary<string, bool> extensions);

	/// <summary>
	/// Builds the code model: the flags of each source file, filtered by filter. Files met on the
	/// way are added to files (when it is not null) as AddSourceFilesToDocuments adds them.
	/// </summary>
	ProjectModel BuildCodeModel(CFLAGSFilters filter, SourceFileSet files, Dictionary<string, bool> extensions, IntelliSenseSetupProgressObject progress, CodeSenseProfile profile);

	/// <summary>
	/// True for a file that code sense must leave out (for one, a file that the machine the project
	/// is built on does not see).
	/// </summary>
	bool ShouldSkipFile(string file);
}
