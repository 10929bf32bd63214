using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// What the host gives a project importer while it runs: message boxes, the action that
	/// started it, variable expansion and temporary files.
	/// </summary>
	public interface IProjectImportService
	{
		IBasicGUIService GUI { get; }

		ProjectImporterInvocationContext Context { get; }

		IVariableExpander CreateVariableExpander(Dictionary<string, string> dictionary, VariableExpansionSyntax syntax);

		string GetTemporaryFileName();
	}
}
