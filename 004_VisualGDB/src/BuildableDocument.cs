using VisualGDB.ProjectEngine;

/// <summary>
/// A project that builds one of its source files alone (compile, preprocess or assemble); 016's
/// source view asks the project of the open file for it (VisualGdbLanguageService.GetProjectDocument)
/// to enable and run the IDE's Compile command.
/// </summary>
public interface BuildableDocument
{
	bool CanBuildSourceFile(string path, SingleFileBuildMode mode);

	void BuildSourceFile(string path, SingleFileBuildMode mode);
}
